namespace SelbeRio.Interface.DRM.Code.V4.Activation
{
    /// <summary>
    /// Used when attempting to load an activation package from a single source like disk or prefs.
    /// </summary>
    public enum ActivationLoadStatus
    {

        /// <summary>
        /// No package was found. But no error occurred. Iow, the file does not exist or the 
        /// references value is null.
        /// </summary>
        NO_LICENSE_FOUND,

        /// <summary>
        /// A package was found, but failed signature check. Iow, it was tampered with or otherwise
        /// not signed by the SelbeRio DRM server.
        /// </summary>
        VALIDATION_FAILED_DISK,

        /// <summary>
        /// A package was found, but could not be deserialized from disk.
        /// </summary>
        PARSE_FAILED_DISK,

        /// <summary>
        /// A package was found, but failed signature check. Iow, it was tampered with or otherwise
        /// not signed by the SelbeRio DRM server.
        /// </summary>
        VALIDATION_FAILED_PREFS,

        /// <summary>
        /// A package was found, but could not be deserialized from PlayerPrefs.
        /// </summary>
        PARSE_FAILED_PREFS,

        /// <summary>
        /// The activation storage was invalid. This is the case when PlayerPrefs is corrupted/is not
        /// readable/writable.
        /// </summary>
        PREFS_INIT_INVALID,

        /// <summary>
        /// No error occurred loading activation from prefs, but the stored value is null, which means
        /// activation could not have been successfully stored there to begin with, else it wouldn't be null.
        /// </summary>
        PREFS_NULL_BUT_VALID,

        /// <summary>
        /// This is an error we don't expect to happen.
        /// </summary>
        UNKNOWN_ERROR,

        /// <summary>
        /// The license package save on disk was success. There may still be a non-fatal error
        /// that occurred while saving the package to Prefs.
        /// </summary>
        SUCCESS_DISK,

        /// <summary>
        /// The license package was successfully saved in ** player prefs**.
        /// </summary>
        SUCCESS_PREFS,
    }
}
