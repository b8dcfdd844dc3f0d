/*
 * Shared base for moving a legacy v3 activation to v4. GetOldContent gathers encrypted v3 payloads
 * from a file under the user's Documents folder and from the PlayerPrefs entry "M". DecryptV3
 * turns one payload into plaintext, and a subclass's ConvertToV4 picks a usable payload and starts
 * an asynchronous activation. The outcome reaches listeners later through UpdateComplete, which is
 * raised by DispatchUpdateComplete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SelbeRio.Common.Logging;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using UnityEngine;

namespace SelbeRio.Interface.DRM.Code.V4.Activation.Converter
{
    public abstract class ActivationConverter
    {
        public delegate void UpdateCompleteCallback(bool success, ConverterErrorCode code);

        public event UpdateCompleteCallback UpdateComplete;

        protected string MyDocumentsFolderName;

        public ActivationConverter(string myDocumentsFolder)
        {
            EDULogger.Log("ActivationConverter is created");
            MyDocumentsFolderName = myDocumentsFolder;
        }

        public abstract bool ConvertToV4(string packageName, IFingerprintStorage fingerprintStorage);

        /// <summary>
        /// With no subscribers the event is null and nothing is raised.
        /// </summary>
        protected void DispatchUpdateComplete(bool success, ConverterErrorCode code)
        {
            UpdateComplete?.Invoke(success, code);
        }

        /// <summary>
        /// Returns zero, one or two strings: the file text first, then the PlayerPrefs value unless
        /// it equals the file text. A read failure is swallowed and only logged as not touched. An
        /// empty array means no v3 data was found.
        /// </summary>
        protected string[] GetOldContent()
        {
            var result = new List<string>();
            bool hasTouch = false;
            if (!string.IsNullOrEmpty(MyDocumentsFolderName))
            {
                // The path is joined with backslashes and is skipped entirely when no folder name
                // was given.
                FileInfo info = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) +
                                             @"\" +
                                             MyDocumentsFolderName + @"\resource\c.dll");
                if (info.Exists)
                {
                    try
                    {
                        result.Add(File.ReadAllText(info.FullName));
                        EDULogger.Log("add v3 file", EDULogger.USER_MESSAGE_TAG);
                        hasTouch = true;
                    }
                    catch (Exception e)
                    {
                        e.ToString();
                    }
                }
            }

            if (!hasTouch)
            {
                EDULogger.LogError("v3 file not touch:", EDULogger.USER_MESSAGE_TAG);
            }

            if (PlayerPrefs.HasKey("M"))
            {
                string s = PlayerPrefs.GetString("M");
                EDULogger.Log("add v3 from PlayerPref", EDULogger.USER_MESSAGE_TAG);
                // This skips a duplicate, so identical file and PlayerPrefs copies are decrypted
                // only once.
                if (!result.Contains(s))
                {
                    result.Add(PlayerPrefs.GetString("M"));
                }
                
            }
            else
            {
                EDULogger.LogError("v3 PlayerPref not touch:", EDULogger.USER_MESSAGE_TAG);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Decodes the Base64 input and DES-decrypts it with one fixed ASCII string used as both
        /// key and IV. It throws on null or empty input, invalid Base64 or bad padding, and callers
        /// catch these errors per candidate.
        /// </summary>
        protected static string DecryptV3(string encryptedString)
        {
            if (string.IsNullOrEmpty(encryptedString))
            {
                throw new ArgumentNullException("encryptedValue", "the text is empty ");
            }

            var key = "d5e3talj";

            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] bKey = Encoding.ASCII.GetBytes(key);
            byte[] byteArray = Convert.FromBase64String(encryptedString);
            return new StreamReader(
                new CryptoStream(
                    new MemoryStream(byteArray),
                    des.CreateDecryptor(bKey, bKey),
                    CryptoStreamMode.Read)).ReadToEnd();
        }
    }
}
