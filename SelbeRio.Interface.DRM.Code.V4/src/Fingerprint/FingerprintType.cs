/*
 * Names the kinds of device fingerprint, read and written as JSON through
 * FingerprintTypeConverter.
 */
using Newtonsoft.Json;

namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint
{
    [JsonConverter(typeof(FingerprintTypeConverter))]
    public enum FingerprintType
    {
        INST_ID,
        FingerprintPrimary,
        FingerprintFallback,
        MAC_ID
    }
}
