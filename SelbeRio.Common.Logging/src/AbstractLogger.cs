using System;
using UnityEngine;

namespace SelbeRio.Common.Logging
{
    /// <summary>
    /// A base class for loggers, which will write formatted strings.
    /// </summary>
    public abstract class AbstractLogger : IDisposable
    {
        /// <summary>
        /// Logs an error to the console (differnet log levels may write to different files)
        /// </summary>
        /// <param name="tags">The tags associated with the log.</param>
        /// <param name="message">The message to log as an error.</param>
        public abstract void LogError(string[] tags, object message);

        /// <summary>
        /// Logs an error to the console with an associated context.
        /// </summary>
        /// <param name="tags">The tags associated with the log.</param>
        /// <param name="message">The message to log as an error.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        public abstract void LogError(string[] tags, object message, UnityEngine.Object context);

        /// <summary>
        /// Logs an exception to the console.
        /// </summary>
        /// <param name="tags">The tags associated with the log.</param>
        /// <param name="exception">The exception to log.</param>
        public abstract void LogException(string[] tags, Exception exception);

        /// <summary>
        /// Logs an exception to the console with an associated context.
        /// </summary>
        /// <param name="tags">The tags associated with the log.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        public abstract void LogException(string[] tags, Exception exception, UnityEngine.Object context);

        /// <summary>
        /// Logs a warning to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="tags">The tags associated with the log.</param>
        /// <param name="message">The message to log as a warning.</param>
        public abstract void LogWarning(string[] tags, object message);

        /// <summary>
        /// Logs a warning to the console with an associated context.
        /// </summary>
        /// <param name="tags">The tags associated with the log.</param>
        /// <param name="message">The message to log as a warning.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        public abstract void LogWarning(string[] tags, object message, UnityEngine.Object context);

        /// <summary>
        /// Logs a message to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="tags">The tags associated with the log.</param>
        /// <param name="message">The message to log.</param>
        public abstract void Log(string[] tags, object message);

        /// <summary>
        /// Logs a message to the console with an associated context.
        /// </summary>
        /// <param name="tags">The tags associated with the log.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        public abstract void Log(string[] tags, object message, UnityEngine.Object context);

        /// <summary>
        /// Returns true if the logger handles the given combination of tags and isCapture. EDULogger will call the
        /// normal Log methods if the result is true and ignore the logger if it's false. This behaviour ensures that
        /// we can know which loggers handled a log before actually calling the Log functions (which is useful for
        /// telemetry details).
        /// </summary>
        /// <param name="tags">The tags associated with the log.</param>
        /// <param name="isCapture">If true the log comes from Unity's Debug API, otherwise from EDULogger.</param>
        public abstract bool CanHandle(string[] tags, bool isCapture);
        
        #region Scalar Wrappers

        /// <summary>
        /// Logs an error to the console (differnet log levels may write to different files)
        /// </summary>
        /// <param name="tag">The tag associated with the log.</param>
        /// <param name="message">The message to log as an error.</param>
        public void LogError(string tag, object message)
        {
            // A single tag is wrapped in a one-element array. A null tag therefore becomes { null
            // }, which counts as tagged: WriteTag prints "[]" and FilteredLogger sees a non-empty
            // array.
            this.LogError(new[] { tag }, message);
        }

        /// <summary>
        /// Logs an error to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log as an error.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tag">The tag associated with the log.</param>
        public void LogError(string tag, object message, UnityEngine.Object context)
        {
            this.LogError(new[] { tag }, message, context);
        }
        
        /// <summary>
        /// Logs an exception to the console.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        /// <param name="tag">The tag associated with the log.</param>
        public void LogException(string tag, Exception exception)
        {
            this.LogException(new[] { tag }, exception);
        }

        /// <summary>
        /// Logs an exception to the console with an associated context.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tag">The tag associated with the log.</param>
        public void LogException(string tag, Exception exception, UnityEngine.Object context)
        {
            this.LogException(new[] { tag }, exception, context);
        }

        /// <summary>
        /// Logs a warning to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="tag">The tag associated with the log.</param>
        /// <param name="message">The message to log as a warning.</param>
        public void LogWarning(string tag, object message)
        {
            this.LogWarning(new[] { tag }, message);
        }

        /// <summary>
        /// Logs a warning to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log as a warning.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tag">The tag associated with the log.</param>
        public void LogWarning(string tag, object message, UnityEngine.Object context)
        {
            this.LogWarning(new[] { tag }, message, context);
        }
        
        /// <summary>
        /// Logs a message to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="tag">The tag associated with the log.</param>
        /// <param name="message">The message to log.</param>
        public void Log(string tag, object message)
        {
            this.Log(new[] { tag }, message);
        }

        /// <summary>
        /// Logs a message to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tag">The tag associated with the log.</param>
        public void Log(string tag, object message, UnityEngine.Object context)
        {
            this.Log(new[] { tag }, message, context);
        }
        
        #endregion

        /// <summary>
        /// Writes the tag to the message.
        /// </summary>
        /// <param name="tags">An array of tags to append.</param>
        /// <param name="message">The message to append the tag to.</param>
        /// <returns>The tagged string.</returns>
        protected virtual string WriteTag(string[] tags, object message)
        {
            // A null message is written as the literal text "null", so formatting never
            // dereferences null.
            var logString = message ?? "null";
            // Null and empty tag arrays both mean untagged. The message is then returned with no
            // prefix and no leading space.
            if (tags == null || tags.Length == 0)
            {
                return logString.ToString();
            }
            // Tags are joined with no separator. For example, tags { "DRM", "SAVE_FILE" } with
            // message "x" give "[DRM][SAVE_FILE] x".
            var tagString = "";
            for (var i = 0; i < tags.Length; i++)
            {
                tagString += $"[{tags[i]}]";
            }

            // A single space separates the last tag from the message text.
            return $"{tagString} {logString}";
        }

        /// <summary>
        /// The default does nothing; loggers that hold files or other resources override it.
        /// EDULogger.RemoveLogger does not call Dispose, so whoever removes a logger owns its
        /// cleanup.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
