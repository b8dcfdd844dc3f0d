using System;
using System.Collections;
using SelbeRio.Data.CertHandler;
using SelbeRio.Data.Registry;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Debug = UnityEngine.Debug;

namespace SelbeRio.Common.Logging.Online
{
    /// <summary>
    /// A Singleton class for logging to our online service.
    /// </summary>
    /// <remarks>
    /// This is so that we can easily integrate two loggers, one for normal usage and one internal.
    /// </remarks>
    internal class InternalOnlineLogger: MonoBehaviour
    {
        #region Singleton
        
        private const string SIGNATURE_SECRET = "cm5HZW1VdTJQdlFrakpiQVB1dmhqVmlGSUVQTUdQQ2E=";
        
        private static InternalOnlineLogger _Instance;
         
        private static GameObject Host;
        
        /// <summary>
        /// Returns null after logging the error when Init was not called. Static Log then fails on
        /// the null instance.
        /// </summary>
        public static InternalOnlineLogger Instance
        {
            get
            {
                if (_Instance == null)
                {
                    Debug.LogError("Call Init first!");
                }
                return _Instance;
            }
        }
         
        public static void Init()
        {
            if (_Instance == null)
            {
                // The host is hidden and survives scene loads, so the coroutines started in Awake
                // keep running across scenes.
                Host = new GameObject("OnlineLogger");
                DontDestroyOnLoad(Host);
                Host.hideFlags = HideFlags.HideAndDontSave;
                // AddComponent runs Awake before _Instance is assigned, so Awake must not go
                // through Instance.
                _Instance = Host.AddComponent<InternalOnlineLogger>();
            }
        }
        #endregion
        
        /// <summary>
        /// Guarded by lock because WriteLog may run on any thread, while Send drains the list
        /// inside a coroutine.
        /// </summary>
        private List<LogData> Unsent = new List<LogData>();
        
        [Serializable]
        private class LogData
        {
            public string uuid;
            public string productID;  
            public string message;
            public string[] tags;
            public LogLevel level;
            public string stackTrace;
            public int PID;
            public int timestamp;
            public string NOnce;
            public string Version;
            
            public LogData()
            {
                Version = "1.0.0";
            }
        }

        [Serializable]
        private class LogDataContainer
        {
            public LogData[] logs;
            
            public LogDataContainer(LogData[] logs) => this.logs = logs;
        }
        
        private readonly OnlineLoggerCrypto Crypto = new OnlineLoggerCrypto();

        /// <summary>
        /// JsonUtility writes enums as their integer value, so reordering these changes what the
        /// server receives.
        /// </summary>
        public enum LogLevel
        {
            EMERGENCY,
            ALERT,
            CRITICAL,
            ERROR,
            WARNING,
            NOTICE,
            INFO,
            DEBUG
        }

        private string LoggingIDRegPath = @"Software\Lordalor EDU";
        private string UUID;
        private string ProductID;

        /// <summary>
        /// The logging ID is read from, or first created in, the current user's registry, so it
        /// stays the same across runs. If the registry access throws, sending never starts. If the
        /// disable flag file exists in the application data folder, sending never starts either.
        /// Either way WriteLog queues nothing in Unsent.
        /// </summary>
        private void Awake()
        {
            var success = false;
            RegistryHelper registry = new RegistryHelper();
            try
            {
                if (registry.ExistsWithNonEmptyValue(RegistryHive.CurrentUser, LoggingIDRegPath, "LoggingID"))
                {
                    this.UUID = registry.ReadString(RegistryHive.CurrentUser, this.LoggingIDRegPath, "LoggingID");
                }
                else
                {
                    this.UUID = System.Guid.NewGuid().ToString();
                    registry.WriteString(RegistryHive.CurrentUser, this.LoggingIDRegPath, "LoggingID", this.UUID);
                }
                    
                success = true;
            }
            catch (Exception ex)
            {
                success = false;
            }
            // Checkin if debug online loggin is disabled
            string disableFlagPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EDU_DISABLE_LOGGING");
            if (System.IO.File.Exists(disableFlagPath))
            {
                this.SendingOff = true;
                return;
            }

            this.SendingOff = !success;
            if (success)
            {
                StartCoroutine(this.CheckCanSend());
                Application.quitting += this.AppIsQuittting;
            }
        }

        private bool CanSend = false;

        /// <summary>
        /// Set when sending will not start this session, since nothing would ever drain the queue.
        /// After Awake it changes only under the lock of Unsent.
        /// </summary>
        private bool SendingOff;

        /// <summary>
        /// Sending is enabled only when the server answers the check with "1", ignoring surrounding
        /// whitespace. The check runs once per session; any other answer or a failed request leaves
        /// it off until restart, and drops what was queued meanwhile.
        /// </summary>
        private IEnumerator CheckCanSend()
        {
            UnityWebRequest www = UnityWebRequest.Get("https://logs.example/uploads/LOGGER");
            CertHandlerManager.ApplyCertHandler(www);
            yield return www.SendWebRequest();
            
            if(www.result == UnityWebRequest.Result.Success && www.downloadHandler.text.Trim() == "1"){
                Debug.Log("Start online logging");
                this.CanSend = true;
                StartCoroutine(this.SendData());
            }
            if (!this.CanSend) {
                Debug.Log("Online logging is disabled");
                lock (Unsent)
                {
                    this.SendingOff = true;
                    Unsent.Clear();
                }
            }            
            www.Dispose();
        }
        
        private bool IsQuitting;
        private void AppIsQuittting()
        {
            this.IsQuitting = true;
        }
        
        /// <summary>
        /// Sends one batch, then waits a second, until Application.quitting fires.
        /// </summary>
        private IEnumerator SendData()
        {
            while (!this.IsQuitting)
            {
                yield return this.Send();
                yield return new WaitForSeconds(1);
            }
        }

        private IEnumerator Send()
        {
            if (!this.CanSend) {
                yield return null;
            }
            LogData[] array = null;
            // The queue is copied and cleared under the lock, so the network wait happens outside
            // it. Entries added meanwhile go in the next batch. A failed request does not put its
            // batch back.
            lock (Unsent)
            {
                if (Unsent.Count > 0)
                {
                    array = Unsent.ToArray();
                    Unsent.Clear();
                }
            }

            if (array != null && array.Length > 0)
            {   
                // The order is JSON, then encrypt, then HMAC over the Base64 ciphertext, then
                // URL-escape. The signature covers the unescaped text, so the server must unescape
                // before verifying. The body is "escapedCiphertext;hexHmac", all ASCII.
                string json = JsonUtility.ToJson(new LogDataContainer(array));
                json = this.Crypto.DRMEncrypt(json);
                
                var hmac = this.Crypto.SignActivation(json, SIGNATURE_SECRET);
                // Uri.EscapeDataString refuses long strings. The Base64 text is plain ASCII, so
                // escaping it a piece at a time gives the same text.
                var escaped = new StringBuilder();
                for (int i = 0; i < json.Length; i += 30000)
                {
                    escaped.Append(Uri.EscapeDataString(json.Substring(i, Math.Min(30000, json.Length - i))));
                }
                var final = escaped+";"+hmac;
                
                using (UnityWebRequest request = new UnityWebRequest("https://api.logs.example/Logging/WriteLog", "POST")){
                    CertHandlerManager.ApplyCertHandler(request);
                    request.uploadHandler = new UploadHandlerRaw(Encoding.ASCII.GetBytes(final));
                    request.SetRequestHeader("Content-Type", "text/plain");

                    yield return request.SendWebRequest();
                }
            }
        }

        private void WriteLog(string message, string[] tags, LogLevel level, string stackTrace)
        {
            // Four random bytes masked with int.MaxValue give a non-negative nonce from 0 to
            // 2147483647, sent as a decimal string.
            var nonceBytes = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonceBytes);
            }
            // timestamp is whole Unix seconds in UTC, with the fraction truncated.
            var logData = new LogData
            {
                uuid =  this.UUID,
                productID = this.ProductID,
                message = message,
                tags = tags,
                level = level,
                PID = Process.GetCurrentProcess().Id,
                stackTrace = stackTrace,
                timestamp = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
                NOnce = (BitConverter.ToInt32(nonceBytes, 0) & int.MaxValue).ToString()
            };

            lock (Unsent) {
                if (!this.SendingOff)
                {
                    Unsent.Add(logData);
                }
            }
        }
        
        /// <summary>
        /// Without an explicit stack trace, the trace of this call is captured here, minus the
        /// logging frames.
        /// </summary>
        public static void Log(string message, string[] tags = null, LogLevel level = LogLevel.INFO, string stackTrace = null)
        {
            if (stackTrace == null) stackTrace = InternalOnlineLogger.GetFilteredStackTrace();
            Instance.WriteLog(message, tags, level, stackTrace);
        }

        public static void LogException(Exception ex, string[] tags = null, LogLevel level = LogLevel.ERROR)
        {
            Log(ex.Message, tags??new string[0], level, ex.StackTrace);
        }
        
        /// <summary>
        /// The first lines of Environment.StackTrace are frames inside this logging code. For
        /// example, a 10-line trace with the default of 3 returns 7 lines. Traces with no newline,
        /// or with no more lines than linesToIgnore, are returned whole.
        /// </summary>
        private static string GetFilteredStackTrace(int linesToIgnore = 3)
        {
            if (linesToIgnore < 0) linesToIgnore = 0;
            string fullStacktrace = System.Environment.StackTrace;

            // If no other stack frames to show
            if (linesToIgnore == 0)
                return fullStacktrace;

            // False if the stacktrace looks wrong
            if (fullStacktrace.Contains(Environment.NewLine) == false)
                return fullStacktrace;

            string[] fullStacktraceLines = fullStacktrace.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            // False if there aren't enough newlines in this stack
            if (fullStacktraceLines.Length <= linesToIgnore)
                return fullStacktrace;

            string[] usefulLines = fullStacktraceLines.Skip(linesToIgnore).ToArray();

            string filteredStackTrace = String.Join(Environment.NewLine, usefulLines);
            return filteredStackTrace;
        }
    }
}
