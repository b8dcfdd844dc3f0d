namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint
{
    public enum FingerprintStorageState
    {
        /// <summary>
        /// The state is healthy. The fingerprint can be retrieved without fail and is not
        /// going to be changed on system reboots.
        /// </summary>
        HEALTHY,
        FAILED_TO_READ_VALIDATION_KEY,
        FAILED_TO_CREATE_FINGERPRINT,
    }
}
