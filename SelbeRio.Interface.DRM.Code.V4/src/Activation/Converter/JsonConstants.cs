namespace SelbeRio.Interface.DRM.Code.V4.Activation.Converter
{
    /// <summary>
    /// Names in the v3 activation JSON, and the marks that the conversion leaves in PlayerPrefs.
    /// </summary>
    public static class AndroidJsonConstants
    {
        public const string BIG_KEY = "License";
        public const string KEY = "Key";
    }

    public static class WindowsJsonConstants
    {
        public const string KEY = "UserId";
        /// <summary>
        /// The PlayerPrefs key of the old installation fingerprint.
        /// </summary>
        public const string FINGERPRINT = "fingerprint";
        public const string SERVER_TOKEN_KEY = "ServerToken";
        /// <summary>
        /// The server knows this installation by its fallback fingerprint.
        /// </summary>
        public const string SERVER_TOKEN = "fallback";
        public const string SERVER_TOKEN_OLD = "primary";
    }
}
