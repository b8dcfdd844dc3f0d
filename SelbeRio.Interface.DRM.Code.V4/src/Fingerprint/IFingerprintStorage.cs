namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint
{
    /// <summary>
    /// A storage for fingerprint. This generic interface allows the fingerprinter to
    /// use different storage objects for reading/writing the fingerprint and the
    /// DRM system to use different objects when checking the strength of the fingerprint
    /// stored, but not know the implementation type.
    /// </summary>
    /// <see cref="FingerprintLinuxStorage"/>
    /// <see cref="FingerprintWindowsStorage"/>
    public interface IFingerprintStorage
    {
        bool IsUsable { get; }
        string Fingerprint { get; }
        FingerprintType FingerprintType { get; }
    }
}
