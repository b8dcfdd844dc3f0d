using System;
using System.Collections.Generic;
using SelbeRio.Common.Logging.File;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SelbeRio.Common.Logging
{
    /// <summary>
    /// Logging system.
    /// </summary>
    public class EDULogger
    {
        private static EDULogger _Instance;

        /// <summary>
        /// Tag of the DRM part's messages that tell what the user did and saw.
        /// </summary>
        public const string USER_MESSAGE_TAG = "USER_MESSAGE";

        /// <summary>
        /// Singleton instance accessor for EDULogger
        /// </summary>
        public static EDULogger Instance
        {
            // Init only creates an instance once, so every access can safely call it.
            get
            {
                Init();
                return _Instance;
            }
        }

        private FileLogger FileLogger;

        /// <summary>
        /// Manages the initialization of the EDULogger
        /// </summary>
        public static void Init()
        {
            // _Instance must be assigned before RegisterLogger runs, because RegisterLogger reads
            // Instance. Assigning it later would re-enter Init endlessly.
            if (_Instance == null)
            {
                _Instance = new EDULogger();
                // The file logger is kept in a field so RegisterFileWriter and RemoveFileWriter
                // can reach it after Init.
                _Instance.FileLogger = new FileLogger();
                // Logging to file
                RegisterLogger(new DefaultLogger());
                RegisterLogger(_Instance.FileLogger);
            }
        }

        /// <summary>
        /// Register a logger with the EDULogger,
        /// which will log all messages from loggers that return true for <see cref="AbstractLogger.CanHandle"/>
        /// </summary>
        /// <param name="logger"></param>
        public static void RegisterLogger(AbstractLogger logger)
        {
            // A logger already in the list is refused, so one logger never writes the same log
            // twice. This diagnostic goes through Debug, so other loggers receive it as a captured
            // error.
            if (Instance.Loggers.Contains(logger))
            {
                Debug.LogError("Logger already registered");
                return;
            }

            Instance.Loggers = new List<AbstractLogger>(Instance.Loggers) { logger };
        }

        /// <summary>
        /// Register the provided file logger object using the given parameter. Will also register the associated
        /// <see cref="FileLogger"/> object w/ the EDULogger,
        /// which will log all messages from loggers that return true for <see cref="AbstractLogger.CanHandle"/>
        /// </summary>
        /// <param name="param">The parameter to pass to the factoryMethod.</param>
        /// <param name="factoryMethod">The factoryMethod which creates a <see cref="WriterType"/></param>
        /// <typeparam name="ParamType">The type of the parameter to be passed.</typeparam>
        /// <typeparam name="WriterType">The type of file writer created by the factoryMethod</typeparam>
        public static void RegisterFileWriter<ParamType, WriterType>(ParamType param, Func<ParamType, WriterType> factoryMethod)
            where ParamType : class
            where WriterType : LogFileWriter
        {
            // When RegisterWriter returns true, the file logger is registered with EDULogger again
            // if it was removed; a false result logs an error, as the overload below does.
            if (!Instance.FileLogger.RegisterWriter<ParamType, WriterType>(param, factoryMethod))
            {
                Debug.LogError("File writer not registered");
            }
            else if (!Instance.Loggers.Contains(Instance.FileLogger))
            {
                RegisterLogger(Instance.FileLogger);
            }
        }
        
        /// <summary>
        /// Register the provided file logger using the type's default constructor (if it exists). Will also register the associated
        /// <see cref="FileLogger"/> object w/ the EDULogger,
        /// which will log all messages from loggers that return true for <see cref="AbstractLogger.CanHandle"/>
        /// </summary>
        /// <typeparam name="T">The type of file writer to create using it's default constructor.</typeparam>
        public static void RegisterFileWriter<T>() where T : LogFileWriter, new()
        {
            // Unlike the overload above, a true result here does not register the file logger
            // again; a false result only logs an error.
            if (!Instance.FileLogger.RegisterWriter<T>())
            {
                Debug.LogError("File writer not registered");
            }
        }

        /// <summary>
        /// Removes the file logger with the corresponding type parameter. Will also remove the associated file writer
        /// object is removed as well (if it exists)
        /// </summary>
        /// <typeparam name="T">The <see cref="FileLogger"/> type to remove.</typeparam>
        public static bool RemoveFileWriter<T>() where T : LogFileWriter
        {
            if (!Instance.FileLogger.RemoveWriter<T>())
            {
                Debug.LogError("File writer not registered");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Remove the provided log provided log from EDULogger.
        /// </summary>
        /// <param name="logger">The logger to remove.</param>
        /// <exception cref="ArgumentNullException">The logger is null.</exception>
        public static void RemoveLogger(AbstractLogger logger)
        {
            // Null is the only case that throws. Removing a logger that is not registered just
            // warns.
            if (logger is null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            // Removing DefaultLogger is allowed, but Log calls that are not captures then no
            // longer reach the Unity console through it.
            if (logger is DefaultLogger)
            {
                Debug.LogWarning("Removing default logger");
            }

            if (Instance.Loggers.Contains(logger))
            {
                var loggers = new List<AbstractLogger>(Instance.Loggers);
                loggers.Remove(logger);
                Instance.Loggers = loggers;
                return;
            }

            Debug.LogWarning("Logger not registered");
        }

        /// <summary>
        /// Remove all registered loggers with the type provided from the EDULogger.
        /// </summary>
        /// <typeparam name="T">The type name of the logger type to remove, will remove ALL registered loggers</typeparam>
        public static void RemoveLogger<T>() where T : AbstractLogger
        {
            if (typeof(T) == typeof(DefaultLogger))
            {
                Debug.LogWarning("Removing default logger");
            }
            
            // Matches are collected first and removed afterwards, each through RemoveLogger.
            List<AbstractLogger> loggersToRemove = new List<AbstractLogger>();
            foreach(var log in Instance.Loggers) 
             if(log is T)
                 loggersToRemove.Add(log);
             
             foreach (var logger in loggersToRemove)
             {
                 RemoveLogger(logger);
             }
        }

        // Supports adding new loggers at runtime. Register and remove put a new list in place
        // rather than change this one, so a log on another thread enumerates a list no one changes.
        private List<AbstractLogger> Loggers = new List<AbstractLogger>();

        private EDULogger()
        {
            // The handler is subscribed once, here, and never unsubscribed. The threaded event can
            // fire on any thread, which is why CaptureGuard is thread-static.
            Application.logMessageReceivedThreaded += UnityLogRecieved;
        }

        /// <summary>
        /// Gets called when Unity is writing a log to Console ( It's used to capture all Unity's Debug.Log )
        /// </summary>
        private void UnityLogRecieved(string condition, string stackTrace, LogType type)
        {
            // Skips output written by DefaultLogger, which raises this flag around its own Debug
            // calls.
            if (CaptureGuard.IgnoreCapture)
            {
                return;
            }

            // Each captured LogType is mapped to a fixed tag. Exceptions arrive only as their
            // message text and are sent as errors tagged "EXCEPTION"; stackTrace is not passed on.
            // Plain logs get no tag, so FilteredLoggers never receive them.
            switch (type)
            {
                case LogType.Error:
                    Instance.LogError(condition, new[] { "ERROR" }, true);
                    break;
                case LogType.Assert:
                    Instance.LogError(condition, new[] { "ASSERT" }, true);
                    break;
                case LogType.Warning:
                    Instance.LogWarning(condition, new[] { "WARNING" }, true);
                    break;
                case LogType.Log:
                    Instance.Log(condition, Array.Empty<string>(), true);
                    break;
                case LogType.Exception:
                    Instance.LogError(condition, new[] { "EXCEPTION" }, true);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
        
        #region Static Wrappers

        /// <summary>
        /// Logs an error to the console (differnet log levels may write to different files)
        /// </summary>
        /// <param name="message">The message to log as an error.</param>
        /// <param name="tag">An associated tag for the log.</param>
        public static void LogError(object message, string tag)
        {
            // Single-tag overloads wrap the tag in an array; a null tag becomes { null }, not an
            // untagged log.
            LogError(message, new[]{tag});
        }

        /// <summary>
        /// Logs an error to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log as an error.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tag">An associated tag for the log.</param>
        public static void LogError(object message, Object context, string tag)
        {
            LogError(message, context, new []{tag});
        }
        
        /// <summary>
        /// Logs an error to the console (differnet log levels may write to different files)
        /// </summary>
        /// <param name="message">The message to log as an error.</param>
        /// <param name="tags">The tags associated with the log.</param>
        public static void LogError(object message, params string[] tags)
        {
            Instance.LogError(message, tags, false);
        }
        
        /// <summary>
        /// Logs an error to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log as an error.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tags">The tags associated with the log.</param>
        public static void LogError(object message, Object context, string[] tags)
        {
            Instance.LogError(message, context, tags, false);
        }
        
        /// <summary>
        /// Logs an error to the console (differnet log levels may write to different files)
        /// </summary>
        /// <param name="message">The message to log as an error.</param>
        public static void LogError(object message)
        {
            // Untagged calls pass an empty array rather than null; both are treated as "no tags"
            // by the shown loggers.
            LogError(message, Array.Empty<string>());
        }
        
        /// <summary>
        /// Logs an error to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log as an error.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        public static void LogError(object message, Object context)
        {
            LogError(message, context, Array.Empty<string>());
        }

        /// <summary>
        /// Logs an exception to the console.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        /// <param name="tag">The tag to associate with the log.</param>
        public static void LogException(Exception exception, string tag)
        {
            LogException(exception, new []{tag});
        }

        /// <summary>
        /// Logs an exception to the console with an associated context.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tag">The tag to associate with the log.</param>
        public static void LogException(Exception exception, Object context, string tag)
        {
            LogException(exception, context, new []{tag});
        }
        
        /// <summary>
        /// Logs an exception to the console.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        /// <param name="tags">The tags to associate with the log.</param>
        public static void LogException(Exception exception, string[] tags)
        {
            Instance.LogException(exception, tags, false);
        }

        /// <summary>
        /// Logs an exception to the console with an associated context.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tags">The tags to associate with the log.</param>
        public static void LogException(Exception exception, Object context, string[] tags)
        {
            Instance.LogException(exception, context, tags, false);
        }
        
        /// <summary>
        /// Logs an exception to the console.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        public static void LogException(Exception exception)
        {
            LogException(exception, Array.Empty<string>());
        }

        /// <summary>
        /// Logs an exception to the console with an associated context.
        /// </summary>
        /// <param name="exception">The exception to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        public static void LogException(Exception exception, Object context)
        {
            LogException(exception, context, Array.Empty<string>());
        }

        /// <summary>
        /// Logs a warning to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="message">The message to log as a warning.</param>
        /// <param name="tag">The tag to associate with the log.</param>
        public static void LogWarning(object message, string tag)
        {
            LogWarning(message, new []{tag});
        }

        /// <summary>
        /// Logs a warning to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log as a warning.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tag">The tag to associate with the log.</param>
        public static void LogWarning(object message, Object context, string tag)
        {
            LogWarning(message, context, new []{tag});
        }

        /// <summary>
        /// Logs a warning to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="message">The message to log as a warning.</param>
        /// <param name="tags">The tags to associate with the log.</param>
        public static void LogWarning(object message, string[] tags)
        {
            Instance.LogWarning(message, tags, false);
        }

        /// <summary>
        /// Logs a warning to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log as a warning.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tags">The tags to associate with the log.</param>
        public static void LogWarning(object message, Object context, string[] tags)
        {
            Instance.LogWarning(message, context, tags, false);
        }
        
        /// <summary>
        /// Logs a warning to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="message">The message to log as a warning.</param>
        public static void LogWarning(object message)
        {
            LogWarning(message, Array.Empty<string>());
        }

        /// <summary>
        /// Logs a warning to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log as a warning.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        public static void LogWarning(object message, Object context)
        {
            LogWarning(message, context, Array.Empty<string>());
        }
        
        /// <summary>
        /// Logs a message to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="tag">The tag to associate with the log.</param>
        public static void Log(object message, string tag)
        {
            Log(message, new []{tag});
        }

        /// <summary>
        /// Logs a message to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tag">The tag to associate with the log.</param>
        public static void Log(object message, Object context, string tag)
        {
            Log(message, context, new []{tag});
        }

        /// <summary>
        /// Logs a message to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="tags">The tags to associate with the log.</param>
        public static void Log(object message, params string[] tags)
        {
            Instance.Log(message, tags, false);
        }

        /// <summary>
        /// Logs a message to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void Log(object message)
        {
            Log(message, Array.Empty<string>());
        }
        
        /// <summary>
        /// Logs a message to the console (differnet log levels may write to different files).
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        public static void Log(object message, Object context)
        {
            Log(message, context, Array.Empty<string>());
        }
        
        /// <summary>
        /// Logs a message to the console with an associated context.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="context">The Unity context object associated with the log.</param>
        /// <param name="tags">The tags to associate with the log.</param>
        public static void Log(object message, Object context, string[] tags)
        {
            Instance.Log(message, context, tags, false);
        }
        
        #endregion
        
        /// <summary>
        /// Each logger is asked CanHandle first and called only on true, in registration order. An
        /// exception thrown by one logger stops the loggers after it. A logger that registers or
        /// removes loggers from inside its Log call changes only the loggers of later logs.
        /// </summary>
        private void Log(object message, Object context, string[] tags, bool isCapture)
        {
            foreach (var logger in Loggers)
            {
                if (logger.CanHandle(tags, isCapture))
                {
                    logger.Log(tags, message, context);
                }
            }
        }

        private void Log(object message, string[] tags, bool isCapture)
        {
            foreach (var logger in Loggers)
            {
                if (logger.CanHandle(tags, isCapture))
                {
                    logger.Log(tags, message);
                }
            }
        }

        private void LogWarning(object message, Object context, string[] tags, bool isCapture)
        {
            foreach (var logger in Loggers)
            {
                if (logger.CanHandle(tags, isCapture))
                {
                    logger.LogWarning(tags, message, context);
                }
            }
        }

        private void LogWarning(object message, string[] tags, bool isCapture)
        {
            foreach (var logger in Loggers)
            {
                if (logger.CanHandle(tags, isCapture))
                {
                    logger.LogWarning(tags, message);
                }
            }
        }
        

        /// <summary>
        /// Every logger receives the same Exception instance. DefaultLogger adds Data["Tags"] to
        /// it, so loggers later in the list see that entry.
        /// </summary>
        private void LogException(Exception exception, string[] tags, bool isCapture)
        {

            foreach (var logger in Loggers)
            {
                if (logger.CanHandle(tags, isCapture))
                {
                    logger.LogException(tags, exception);
                }
            }
        }

        private void LogException(Exception exception, Object context, string[] tags, bool isCapture)
        {
            foreach (var logger in Loggers)
            {
                if (logger.CanHandle(tags, isCapture))
                {
                    logger.LogException(tags, exception, context);
                }
            }
        }
        
        private void LogError(object message, string[] tags, bool isCapture)
        {
            foreach (var logger in Loggers)
            {
                if (logger.CanHandle(tags, isCapture))
                {
                    logger.LogError(tags, message);
                }
            }
        }

        private void LogError(object message, Object context, string[] tags, bool isCapture)
        {
            foreach (var logger in Loggers)
            {
                if (logger.CanHandle(tags, isCapture))
                {
                    logger.LogError(tags, message, context);
                }
            }
        }
    }
}
