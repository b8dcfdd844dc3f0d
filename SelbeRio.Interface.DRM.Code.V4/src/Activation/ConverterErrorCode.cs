namespace SelbeRio.Interface.DRM.Code.V4.Activation
{
    /// <summary>
    /// Error codes for the <see cref="T:ActivationConverter" /> class.
    /// </summary>
    public enum ConverterErrorCode
    {
        /// <summary>
        /// Invalid fingerprint, usually mismatch between the current device and the one stored in
        /// the database.
        /// </summary>
        INVALID_FINGERPRINT,

        /// <summary>
        /// Invalid index value for the current upgrade-key (when attempting to
        /// upgrade), tested using the next key at this index.
        /// </summary>
        INVALID_KEY_ID,

        /// <summary>
        /// The authentication type passed is not supported. It's already been
        /// determined that the server authenticated the key, but the type reported
        /// seems to be an unknown one.
        /// </summary>
        INVALID_UPGRADED_AUTH_TYPE,

        /// <summary>
        /// Unknown serverside insert fail like SQL error or something we didn't explicitly
        /// alternative.
        /// </summary>
        UNKNOWN_INSERT_FAIL,

        /// <summary>
        /// An upgrade was attempted when the server response indicates the upgrade has
        /// already been applied connected to a different device (fingerprint stored in database).
        /// </summary>
        ALREADY_UPGRADED_TO_DIFFERENT_FINGERPRINT,

        /// <summary>
        /// Unkonwn error like an invalid response from the service. Should not happen.
        /// </summary>
        UNKNOWN,

        /// <summary>
        /// Network or backend service error encountered when attempting an upgrade.
        /// </summary>
        NETWORK,

        /// <summary>
        /// The upgrade was successful!
        /// </summary>
        SUCCESS,

        /// <summary>
        /// When attempting to upgrade, the server reported back the key was invalid.
        /// </summary>
        VERIFY_FAIL,

        /// <summary>
        /// The key was loaded, but failed signature check for the old client package,
        /// derived from the "EXTRA" field in the response.  Ie. The package was tampered with,
        /// fake, or bad in some other fashion.
        /// </summary>
        OLD_ACTIVATION_NOT_FOUND,

        /// <summary>
        /// The signature embedded in the client package derived from the response
        /// "EXTRA" field does not match the signature passed in to the method
        /// originally.
        /// </summary>
        UPGRADE_REQUEST_SIGNATURE_MISMATCH,

        /// <summary>
        /// The package name in the client package derived from the response
        /// "EXTRA" field does not match the package passed in to the method
        /// originally.
        /// </summary>
        UPGRADE_REQUEST_PACKAGE_NAME_MISMATCH
    }
}
