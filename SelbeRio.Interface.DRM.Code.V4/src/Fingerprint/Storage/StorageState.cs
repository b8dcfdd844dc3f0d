/*
 * Plain mutable record of one fingerprint load: the value, the validation key, and whether
 * fallbacks were used.
 */
namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage
{
    public class StorageState
    {
        public string Fingerprint;
        public bool FallbackFingerprintUsed = false;
        public string ValidationKeyUsed;
        public bool FallbackValidationKeyUsed = false;
        public bool IsUsable = false;
    }
}
