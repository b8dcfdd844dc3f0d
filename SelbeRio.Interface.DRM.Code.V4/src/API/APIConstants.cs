namespace SelbeRio.Interface.DRM.Code.V4
{
    public static class APIConstants
    {
        /// <summary>
        /// Splits the server's error messages, "context:code".
        /// </summary>
        public const string CODE_SPLITTER = ":";
    }
}
