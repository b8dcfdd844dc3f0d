/*
 * Base for writers that each append log entries to one file of their own under FolderPath.
 * Subclasses supply the tags, the folder and the file-count limits, and must call CreateFile
 * before Write. CreateFile can first delete the oldest matching files, then opens an auto-flushing
 * stream on a file name built from the time. Write adds a time stamp and the caller's stack trace
 * and serialises output with a lock. Any failure marks the writer unusable, after which writes are
 * silently dropped. Dispose also runs when the application quits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SelbeRio.Common.Logging.File
{
    public abstract class LogFileWriter : IDisposable
    {
        /// <summary>
        /// FileLogger indexes the writer under each of these tags and rejects the writer if the set
        /// is null or empty.
        /// </summary>
        public abstract HashSet<string> HandledTags { get; }
        protected abstract bool GuardFileCount { get; }
        /// <summary>
        /// Counts the file about to be created, so pruning leaves MaxFileCount minus one older
        /// files.
        /// </summary>
        protected abstract int MaxFileCount { get; }
        protected abstract string FolderPath { get; }
        private readonly string BaseFileName;

        protected string FullFilePath { get; private set; }

        private readonly object _WriteLock = new object();

        /// <summary>
        /// Stays false until CreateFile opens a stream, and goes back to false after any creation
        /// or write failure.
        /// </summary>
        private bool IsUsable;

        private StreamWriter Writer;

        /// <summary>
        /// Tells "never created" apart from "creation failed": the first logs an error on every
        /// Write, while the second drops writes silently.
        /// </summary>
        private bool CreateWasCalled;

        protected bool IsDisposed;


        /// <summary>
        /// Hooking Dispose to Application.quitting flushes and closes the stream on quit even if
        /// nobody disposes the writer.
        /// </summary>
        public LogFileWriter(string baseFileName)
        {
            BaseFileName = baseFileName;
            Application.quitting += Dispose;
        }

        /// <summary>
        /// The file name is BaseFileName_dd-MM-yyyy-HH-mm-ss.log. Pruning runs before the folder is
        /// created, which works because the guard treats a missing folder as nothing to prune.
        /// </summary>
        protected void CreateFile()
        {
            CreateWasCalled = true;
            if (string.IsNullOrWhiteSpace(BaseFileName) || string.IsNullOrWhiteSpace(FolderPath))
            {
                Debug.LogWarning("BaseFileName or FolderPath is null or empty (" + BaseFileName + ")");
                IsUsable = false;
                return;
            }

            string dateTimeNowFormatted = DateTime.Now.ToString("dd-MM-yyyy-HH-mm-ss");
            var fileName = BaseFileName + "_" + dateTimeNowFormatted;

            var directoryInfo = new DirectoryInfo(FolderPath);

            if (!EnforceFileCountGuard())
            {
                IsUsable = false;
                Debug.LogWarning("Failed to enforce file count guard, will not log to file (" + BaseFileName + ")");
                return;
            }


            try
            {
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }

                var filePath = Path.Combine(FolderPath, fileName + ".log");//Check if file exists and modify name id it does to have index value
                if (!System.IO.File.Exists(filePath))
                {
                    Writer = new StreamWriter(filePath, true) { AutoFlush = true };
                    IsUsable = true;

                    FullFilePath = filePath;
                    return;
                }

                // When a file with the same second stamp already exists, suffixes _1 through _10
                // are tried. If all of them exist, the writer is marked unusable.
                for (int i = 1; i <= 10; i++)
                {
                    var newName = string.Format("{0}_{1}", fileName, i);
                    var newFilePath = Path.Combine(FolderPath, newName + ".log");
                    if (!System.IO.File.Exists(newFilePath))
                    {
                        FullFilePath = newFilePath;
                        Writer = new StreamWriter(newFilePath, true) { AutoFlush = true };
                        IsUsable = true;
                        return;
                    }
                }

                Debug.LogWarning("Failed to find available file name (" + BaseFileName + ")");
                IsUsable = false;
            }
            catch
            {
                // Any IO failure, such as a bad path or missing permission, leaves the writer
                // unusable instead of throwing to the caller.
                Debug.LogWarning("Error during file creation (" + BaseFileName + ")");
                IsUsable = false;
            }

        }

        /// <summary>
        /// Deletes files matching the base name, oldest LastWriteTime first. For example, 7 files
        /// with MaxFileCount 5 gives toDelete 3, leaving 4 plus the new file. A non-positive
        /// toDelete deletes nothing. The first failed delete returns false, and files already
        /// deleted stay gone.
        /// </summary>
        private bool EnforceFileCountGuard()
        {
            if (!GuardFileCount)
            {
                return true;
            }
            try
            {


                var directoryInfo = new DirectoryInfo(FolderPath);
                if (!directoryInfo.Exists)
                {
                    return true;
                }

                var files = directoryInfo.GetFiles("*" + BaseFileName + "*.log");
                Array.Sort(files, (f1, f2) =>
                  f1.LastWriteTime.CompareTo(f2.LastWriteTime)
                );
                var toDelete = files.Length - MaxFileCount + 1;
                for (int i = 0; i < toDelete; i++)
                {
                    try
                    {
                        files[i].Delete();
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        public void Write(string text)
        {
            if (!CreateWasCalled)
            {
                Debug.LogError("CreateFile should be called before Write (" + BaseFileName + ")");
                return;
            }

            if (!IsUsable)
            {
                return;
            }

            // The stack trace is captured on every call. Line endings are normalised, then frames
            // from this logging namespace and from get_StackTrace are removed, so the trace starts
            // at the caller.
            var trace = Environment.StackTrace;
            var split = trace.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var lines = new List<string>(split.Length);
            for (int i = 0; i < split.Length; i++)
            {
                string line = split[i].TrimStart();

                if (line.StartsWith("at SelbeRio.Common.Logging", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("at System.Environment.get_StackTrace", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                lines.Add(line);
            }

            var callerStack = string.Join("\n", lines);

            // Only the time of day is stamped, because the file name already carries the date.
            var timeNow = DateTime.Now.ToString("HH-mm-ss");
            var timeTag = $"[{timeNow}]";

            // Content ends with a newline and WriteLine adds another, so entries are separated by
            // a blank line.
            string content = timeTag + text + '\n' + callerStack + '\n';
            try
            {
                // Serialises concurrent writes. The null check covers a writer that is disposed or
                // was never opened.
                lock (_WriteLock)
                {
                    Writer?.WriteLine(content);
                }
            }
            catch (Exception e)
            {
                // The failed text goes to the Unity console so it is not lost, and later writes
                // are skipped.
                Debug.LogWarning("Error during file writing (" + BaseFileName + ") - " + e.Message + " - " + text);
                IsUsable = false;
            }

        }

        public virtual void Write(string[] tags, object message)
        {
            var parsedText = WriteTag(tags, message);

            Write(parsedText);
        }

        /// <summary>
        /// For example, tags ["ERROR","net"] with message "x" give "[ERROR][NET] x". No tags gives
        /// just the message with no leading space, and a null message becomes "null".
        /// </summary>
        protected virtual string WriteTag(string[] tags, object message)
        {
            var parsedMessage = message ?? "null";
            if (tags == null || tags.Length == 0)
            {
                return parsedMessage.ToString();
            }

            string prefix = "";
            for (int i = 0; i < tags.Length; i++)
            {
                prefix += "[" + tags[i].ToUpperInvariant() + "]";
            }

            return prefix + " " + parsedMessage;
        }

        #region IDisposable Support
        /// <summary>
        /// The IsDisposed flag makes repeated calls do nothing. Once Writer is null, later Write
        /// calls write nothing.
        /// </summary>
        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;

                Writer?.Flush();
                Writer?.Close();
                Writer?.Dispose();
                Writer = null;
            }
        }

        /// <summary>
        /// Subclasses can use this as FolderPath. It points to Unity's per-application persistent
        /// data folder.
        /// </summary>
        protected string GetDefaultLogFolder()
        {
            return Application.persistentDataPath;
        }
        #endregion
    }
}
