using System;
using UnityEngine;

namespace SelbeRio.Common.Logging.Online
{
    /// <summary>
    /// This Handles all checks required to send logs to the external OnlineLogger
    /// </summary>
    public class OnlineLogger : FilteredLogger
    {
        // If this returns true, we can assume that the internal logging services was initialized
        // This is used to tell if the user failed to call initialize, eval the CheckinInit function
        private static bool InternalLoggerInitialized;
        
        // Initialize the logging service, so that it can start logging
        public static void InitializeInternalLogger()
        {
            // The flag is static, so initialization is process-wide; a second call only warns.
            if (InternalLoggerInitialized)
            {
                Debug.LogWarning("Internal logger already initialized");
                return;
            }

            InternalLoggerInitialized = true;
            InternalOnlineLogger.Init();
        }

        // On logs with those tags will be written to our internal online logger
        // This also makes sure that if we are trying to log to the internal online logger
        // but we haven't properly initialized it yet, it will not try, since after calling init
        // it will replace the handled tags with en empty array
        public OnlineLogger() : base(new[]{CommonTags.DRM, CommonTags.FILE_TAG})
        {
            this.CheckinInit(false);
        }

        public override void LogError(string[] tags, object message)
        {
            // Every call rechecks, silently, and drops the log if the internal logger is not
            // initialized.
            if (!this.CheckinInit())
            {
                return;
            }
            
            var logLevel = InternalOnlineLogger.LogLevel.ERROR;
            // tags is non-null here when called through EDULogger, since CanHandle refuses null
            // tags. "CRITICAL" only raises the level; it is sent only alongside a handled tag.
            if (Array.IndexOf(tags, CommonTags.CRITICAL) != -1)
            {
                logLevel = InternalOnlineLogger.LogLevel.CRITICAL;
            }
            // The Unity context object is not sent.
            InternalOnlineLogger.Log(message?.ToString() ?? "null", tags, logLevel);
        }

        public override void LogError(string[] tags, object message, UnityEngine.Object context)
        {
            if (!this.CheckinInit())
            {
                return;
            }
            
            var logLevel = InternalOnlineLogger.LogLevel.ERROR;
            if (Array.IndexOf(tags, CommonTags.CRITICAL) != -1)
            {
                logLevel = InternalOnlineLogger.LogLevel.CRITICAL;
            }
            InternalOnlineLogger.Log(message?.ToString() ?? "null", tags, logLevel);
        }

        public override void LogException(string[] tags, Exception exception)
        {
            if (!this.CheckinInit())
            {
                return;
            }
            
            var logLevel = InternalOnlineLogger.LogLevel.ERROR;
            if (Array.IndexOf(tags, CommonTags.CRITICAL) != -1)
            {
                logLevel = InternalOnlineLogger.LogLevel.CRITICAL;
            }
            
            // exception.ToString() already includes the type, message and the exception's stack.
            // Because no stackTrace is passed, the logging call's own trace is attached as well.
            InternalOnlineLogger.Log(exception?.ToString() ?? "null", tags, logLevel);
        }

        public override void LogException(string[] tags, Exception exception, UnityEngine.Object context)
        {
            if (!this.CheckinInit())
            {
                return;
            }
            
            var logLevel = InternalOnlineLogger.LogLevel.ERROR;
            if (Array.IndexOf(tags, CommonTags.CRITICAL) != -1)
            {
                logLevel = InternalOnlineLogger.LogLevel.CRITICAL;
            }
            
            InternalOnlineLogger.Log(exception?.ToString() ?? "null", tags, logLevel);
        }

        public override void LogWarning(string[] tags, object message)
        {
            if (!this.CheckinInit())
            {
                return;
            }
            
            // Warnings and plain logs use a fixed level; "CRITICAL" has no effect here.
            var logLevel = InternalOnlineLogger.LogLevel.WARNING;
            
            InternalOnlineLogger.Log(message?.ToString() ?? "null", tags, logLevel);
        }

        public override void LogWarning(string[] tags, object message, UnityEngine.Object context)
        {
            if (!this.CheckinInit())
            {
                return;
            }
            
            var logLevel = InternalOnlineLogger.LogLevel.WARNING;
            
            InternalOnlineLogger.Log(message?.ToString() ?? "null", tags, logLevel);
        }

        public override void Log(string[] tags, object message)
        {
            if (!this.CheckinInit())
            {
                return;
            }
            
            var logLevel = InternalOnlineLogger.LogLevel.INFO;
            
            InternalOnlineLogger.Log(message?.ToString() ?? "null", tags, logLevel);
        }

        public override void Log(string[] tags, object message, UnityEngine.Object context)
        {
            if (!this.CheckinInit())
            {
                return;
            }
            
            var logLevel = InternalOnlineLogger.LogLevel.INFO;
            
            InternalOnlineLogger.Log(message?.ToString() ?? "null", tags, logLevel);
        }
        
        // Does the initialization checks required before using the InternalOnlineLogger
        private bool CheckinInit(bool silent = true)
        {
            // If the user attempted to use the Logger, without calling to initialize it first, just bark at them
            // and disable all logging
            if (!InternalLoggerInitialized)
            {
                if(!silent) Debug.LogError("InternalLogger not initialized, call OnlineLogger.InitializeInternalLogger() first");
                this.HandledTags = Array.Empty<string>();
                return false;
            }

            return true; // Initialized and with no issues
        }
    }
}
