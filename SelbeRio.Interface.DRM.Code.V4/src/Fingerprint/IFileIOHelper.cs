/*
 * Puts whole-file byte reads, byte writes and existence checks behind one interface.
 */
namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint
{
    public interface IFileIOHelper
    {
        byte[] ReadAllBytes(string path);
        bool Exists(string path);
        void WriteAllBytes(string path, byte[] bytes);
    }
}
