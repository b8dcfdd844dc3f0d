namespace SelbeRio.Interface.DRM.Code.V4.API
{
    /// <summary>
    /// Activation key request return values.  This enum describes what happened during a request
    /// to the activation key service.
    /// </summary>
    public enum ActivateReturnVal
    {
        /// <summary>
        /// The request was successfully sent, but the key may or may not be valid depending upon
        /// the response.
        /// </summary>
        SENT = 0,

        /// <summary>
        /// The key was not found in the database.
        /// </summary>
        INVALID_KEY,

        /// <summary>
        /// The key was in the database, but didn't match the fingerprint.
        /// </summary>
        INVALID_FINGERPRINT,

        /// <summary>
        /// The key was valid, but intended for a different application.
        /// </summary>
        INVALID_PACKAGE
    }
}
