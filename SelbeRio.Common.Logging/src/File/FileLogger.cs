/*
 * Sends tagged log messages to file writers. Registered writers are indexed by each tag they
 * handle. Each Log call collects, under a lock, the writers for the message's tags, adds the
 * default writer, and then calls Write on each one outside the lock. Error, warning and exception
 * calls put a level tag in front and pass to Log, and the overloads that take a context ignore it.
 * Registration rejects the default writer type and any type that a registered writer is already an
 * instance of. Dispose disposes every indexed writer and the default writer, then empties the
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace SelbeRio.Common.Logging.File
{

    public class FileLogger : UnfilteredLogger
    {
        /// <summary>
        /// The factory is called only after the null and type checks pass, and the whole
        /// registration runs under _Lock. Returns false for a null param, a rejected type, or a
        /// built writer with no handled tags.
        /// </summary>
        public bool RegisterWriter<ParamType, WriterType>(ParamType param, Func<ParamType, WriterType> constructor)
            where WriterType : LogFileWriter
            where ParamType : class
        {
            lock (_Lock)
            {
                if (param == null)
                {
                    return false;
                }

                if (!VerifyWriterType<WriterType>())
                {
                    return false;
                }

                var writer = constructor(param);

                return ProcessNewWriter(writer);
            }
        }

        /// <summary>
        /// Same checks as the factory overload, but the writer is built with new T().
        /// </summary>
        public bool RegisterWriter<T>()
            where T : LogFileWriter, new()
        {
            lock (_Lock)
            {
                if (!VerifyWriterType<T>())
                {
                    return false;
                }

                T writer = new T();

                return ProcessNewWriter(writer);
            }
        }

        /// <summary>
        /// The caller must hold _Lock. Because `is T` also matches subclasses, registering a base
        /// type fails when any writer derived from it is already registered.
        /// </summary>
        private bool VerifyWriterType<T>()
            where T : LogFileWriter
        {
            if (typeof(T) == typeof(DefaultFileWriter))
            {
                Debug.LogError("DefaultFileWriter cannot be registered");
                return false;
            }

            foreach (var tag in WritersByTags.Keys)
            {
                foreach (var writer in WritersByTags[tag])
                {
                    if (writer is T)
                    {
                        //Trying to register a writer of existing type
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A writer with no tags is already built but would never be reachable, so it is disposed
        /// here. A writer with several tags is added to each tag's set, and the HashSet keeps one
        /// entry per tag.
        /// </summary>
        private bool ProcessNewWriter<T>(T writer)
            where T : LogFileWriter
        {
            if (writer.HandledTags == null || writer.HandledTags.Count == 0)
            {
                Debug.LogWarning("Custom file writers must have non empty HandledTags");
                writer.Dispose();
                return false;
            }

            foreach (var tag in writer.HandledTags)
            {
                if (!WritersByTags.ContainsKey(tag))
                {
                    WritersByTags.Add(tag, new HashSet<LogFileWriter> { writer });
                }
                else
                {
                    WritersByTags[tag].Add(writer);
                }
            }
            return true;
        }

        /// <summary>
        /// Guards WritersByTags during registration, removal, lookup and disposal.
        /// </summary>
        private readonly object _Lock = new object();
        /// <summary>
        /// Maps each tag to every writer that handles it, so one writer can sit under several keys.
        /// </summary>
        private readonly Dictionary<string, HashSet<LogFileWriter>> WritersByTags = new Dictionary<string, HashSet<LogFileWriter>>();
        /// <summary>
        /// Kept outside the index, so it receives every message whatever its tags.
        /// </summary>
        private readonly DefaultFileWriter DefaultFileWriter = new DefaultFileWriter();


        internal FileLogger() : base()
        {

        }

        /// <summary>
        /// Keys are copied with ToArray because a tag whose set becomes empty is removed from the
        /// dictionary inside the loop. Every writer that is a T, subclasses included, is taken out
        /// of each tag's set. Returns true if any writer was removed.
        /// </summary>
        public bool RemoveWriter<T>()
            where T : LogFileWriter
        {
            lock (_Lock)
            {
                if (typeof(T) == typeof(DefaultFileWriter))
                {
                    return false;
                }

                bool removed = false;
                foreach (var tag in WritersByTags.Keys.ToArray())
                {
                    foreach (var writer in WritersByTags[tag])
                    {
                        // Removing from the HashSet invalidates its enumerator, so both branches
                        // break right away. As a result, at most one matching writer per tag is
                        // removed in each call.
                        if (writer is T)
                        {
                            WritersByTags[tag].Remove(writer);
                            removed = true;

                            if (WritersByTags[tag].Count > 0)
                            {
                                break;
                            }

                            WritersByTags.Remove(tag);
                            break;
                        }
                    }
                }
                return removed;
            }
        }

        /// <summary>
        /// Returns a new array with tag first, or the input unchanged if it already holds the tag
        /// or the tag is blank. For example, ["NET"] with "ERROR" gives ["ERROR","NET"], and null
        /// gives ["ERROR"]. The caller's array is never changed.
        /// </summary>
        private string[] AddTag(string[] existingTags, string tag)
        {
            if (existingTags == null || existingTags.Length == 0)
            {
                return new string[] { tag };
            }

            var tagsList = new List<string>(existingTags);

            if (tagsList.Contains(tag))
            {
                return existingTags;
            }

            if (string.IsNullOrWhiteSpace(tag))
            {
                return existingTags;
            }

            tagsList.Insert(0, tag);

            return tagsList.ToArray();
        }

        public override void LogError(string[] tags, object message)
        {
            Log(AddTag(tags, "ERROR"), message);
        }

        public override void LogError(string[] tags, object message, UnityEngine.Object context)
        {
            LogError(tags, message);
        }

        /// <summary>
        /// A null exception logs nothing. ToString includes the message and the stack trace.
        /// </summary>
        public override void LogException(string[] tags, Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            var text = exception.ToString();

            Log(AddTag(tags, "EXCEPTION"), text);
        }

        public override void LogException(string[] tags, Exception exception, UnityEngine.Object context)
        {
            LogException(tags, exception);
        }

        public override void LogWarning(string[] tags, object message)
        {
            Log(AddTag(tags, "WARNING"), message);
        }

        public override void LogWarning(string[] tags, object message, UnityEngine.Object context)
        {
            LogWarning(tags, message);
        }

        /// <summary>
        /// The writer set is built under the lock but written to outside it, so a slow writer does
        /// not block registration. Tag lookup is an exact dictionary key match. The union removes
        /// duplicates, so a writer that handles several of the message's tags writes only once.
        /// </summary>
        public override void Log(string[] tags, object message)
        {
            HashSet<LogFileWriter> Writers = new HashSet<LogFileWriter>();


            lock (_Lock)
            {
                if (tags != null && tags.Length > 0)
                {
                    foreach (var tag in tags)
                    {
                        if (WritersByTags.ContainsKey(tag))
                        {
                            Writers.UnionWith(WritersByTags[tag]);
                        }
                    }
                }
            }
            // Added after the lock, so even null or empty tags still reach the default writer.
            Writers.Add(DefaultFileWriter);

            foreach (var Writer in Writers)
            {
                Writer.Write(tags, message);
            }
        }

        public override void Log(string[] tags, object message, UnityEngine.Object context)
        {
            Log(tags, message);
        }

        /// <summary>
        /// A writer listed under several tags gets Dispose more than once. LogFileWriter.Dispose
        /// returns early once IsDisposed is set, so the extra calls do nothing.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            lock (_Lock)
            {
                foreach (string tag in WritersByTags.Keys)
                {
                    foreach (LogFileWriter writer in WritersByTags[tag])
                    {
                        writer.Dispose();
                    }
                }
                WritersByTags.Clear();
                DefaultFileWriter.Dispose();
            }
        }
    }
}
