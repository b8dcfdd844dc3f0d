namespace SelbeRio.Common.Logging
{
    /// <summary>
    /// A base class used for loggers which will log all tags.
    /// </summary>
    public abstract class UnfilteredLogger : AbstractLogger
    {
        /// <summary>
        /// All tags can be handled by UnfilteredLoggers.
        /// </summary>
        public override bool CanHandle(string[] tags, bool isCapture) => true;
    }
}
