/*
 * Writes every EDULogger call to the Unity console: messages pass through WriteTag, so tags
 * ["A","B"] with "hi" become "[A][B] hi", while exceptions carry their tags in Exception.Data
 * instead of in the text. Each write raises CaptureGuard's flag around the Debug call, so
 * EDULogger's Unity log hook skips that echo rather than sending it to the loggers a second time.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace SelbeRio.Common.Logging
{
    /// <summary>
    /// The default logger. This writes all logs to the unity console and does nothing else.
    /// </summary>
    [UsedImplicitly]
    public class DefaultLogger : AbstractLogger
    {
        /// <inheritdoc />
        public override void LogError(string[] tags, object message)
        {
            // The flag is thread-static and Unity runs the threaded log callback on the logging
            // thread, so UnityLogRecieved sees true and returns early. Without it, this line would
            // come back as a captured log and reach loggers such as the file logger twice.
            CaptureGuard.IgnoreCapture = true;
            Debug.LogError(WriteTag(tags, message));
            CaptureGuard.IgnoreCapture = false;
        }

        /// <inheritdoc />
        public override void LogError(string[] tags, object message, Object context)
        {
            CaptureGuard.IgnoreCapture = true;
            Debug.LogError(WriteTag(tags, message), context);
            CaptureGuard.IgnoreCapture = false;
        }

        /// <inheritdoc />
        public override void LogException(string[] tags, System.Exception exception)
        {
            // Debug.LogException takes only the exception, so tags go into its Data under "Tags",
            // replacing any earlier value; null or empty tags leave Data untouched.
            if(tags != null && tags.Length > 0)
                exception.Data["Tags"] = tags;
            
            CaptureGuard.IgnoreCapture = true;
            Debug.LogException(exception);
            CaptureGuard.IgnoreCapture = false;
        }

        /// <inheritdoc />
        public override void LogException(string[] tags, System.Exception exception, Object context)
        {
            if(tags != null && tags.Length > 0)
                exception.Data["Tags"] = tags;
            
            CaptureGuard.IgnoreCapture = true;
            Debug.LogException(exception, context);
            CaptureGuard.IgnoreCapture = false;
        }

        /// <inheritdoc />
        public override void LogWarning(string[] tags, object message)
        {
            CaptureGuard.IgnoreCapture = true;
            Debug.LogWarning(WriteTag(tags, message));
            CaptureGuard.IgnoreCapture = false;
        }

        /// <inheritdoc />
        public override void LogWarning(string[] tags, object message, Object context)
        {
            CaptureGuard.IgnoreCapture = true;
            Debug.LogWarning(WriteTag(tags, message), context);
            CaptureGuard.IgnoreCapture = false;
        }

        /// <inheritdoc />
        public override void Log(string[] tags, object message)
        {
            CaptureGuard.IgnoreCapture = true;
            Debug.Log(WriteTag(tags, message));
            CaptureGuard.IgnoreCapture = false;
        }

        /// <inheritdoc />
        public override void Log(string[] tags, object message, Object context)
        {
            CaptureGuard.IgnoreCapture = true;
            Debug.Log(WriteTag(tags, message), context);
            CaptureGuard.IgnoreCapture = false;
        }

        /// <summary>
        /// Captured Unity logs are refused because they are already on the console; every direct
        /// EDULogger call is accepted whatever its tags.
        /// </summary>
        public override bool CanHandle(string[] tags, bool isCapture)
        {
            // This should act as a fallback, and never be set as a handler on its own
            return !isCapture;
        }
    }
}
