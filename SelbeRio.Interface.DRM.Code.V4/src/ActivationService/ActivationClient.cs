/*
 * Talks to the licence server from one GameObject that lives across scenes. Each public call
 * checks its input, builds a request and starts a coroutine; the coroutine posts the request,
 * waits frame by frame for the reply and passes the parsed APIResponse to the caller's callback.
 * Upgrade and activation go through CallEncryptedWebRequest, which AES-encrypts the JSON body when
 * the request asks for it; the status check is a plain GET. All calls share the host, the Accept
 * and Api-Key headers, and CallWebRequest, which turns failures into an ERROR response with
 * networkFail true.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using App.Strings;
using Newtonsoft.Json;
using SelbeRio.Common.Logging;
using SelbeRio.Interface.DRM.Code.V4.API;
using SelbeRio.Interface.DRM.Code.V4.API.Serializable;
using SelbeRio.Interface.DRM.Code.V4.Activation;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using UnityEngine;
using UnityEngine.Networking;

namespace ActivationService
{
    [MustUseEDULogger]
    internal class ActivationClient : MonoBehaviour
    {
        /// <summary>
        /// Seconds, as UnityWebRequest.timeout takes them; a request that runs longer ends without
        /// Success and reaches the callback as a network failure.
        /// </summary>
        private const int TIMEOUT_UPGRADE = 10;
        private const int TIMEOUT_VALIDATE = 5;
        private const int TIMEOUT_ACTIVATE = 10;

        public delegate void ResponseCallback<T>(SelbeRio.Interface.DRM.Code.V4.API.Serializable.APIResponse<T> response, bool networkFail);

        private static ActivationClient instance;

        public static ActivationClient GetInstance()
        {
            // Unity's == treats a destroyed component as null, so a new carrier object is made
            // then; creating a GameObject needs the main thread.
            if (instance == null)
            {
                instance = new GameObject("apichild").AddComponent<ActivationClient>();
                DontDestroyOnLoad(instance.gameObject);
            }

            return instance;
        }

        private string GetHost()
        {
            return StringTable.GetString81();
        }

        private string GetSecret()
        {
            return StringTable.GetString82();
        }

        private string GetKey()
        {
            return StringTable.GetString83();
        }

        public void UpgradeLicense(int userId, string packageName, string fingerprint, FingerprintType type,
            ResponseCallback<ActivationResult> callback)
        {
            // Whether the body is encrypted is decided by the request's IsBodyEncrypted, not by
            // this method.
            var upgradeRequest = new UpgradeRequest(userId, packageName, fingerprint, type, GetKey());
            this.StartCoroutine(
                CallEncryptedWebRequest(StringTable.GetString84(), upgradeRequest, TIMEOUT_UPGRADE, callback));
        }

        public void CheckKeyStatus(int userId, ResponseCallback<bool?> callback)
        {
            // The user id fills the {0} of GetString85, so 42 asks for /api/v4/status/42 on the
            // host.
            this.StartCoroutine(CallDecryptedWebRequest(string.Format(StringTable.GetString85(), userId), TIMEOUT_VALIDATE, callback));
        }
        
        /// <summary>
        /// Returns at once: the return value only says whether a request went out, and the server's
        /// answer comes later through callback. The checks run key, then package, then fingerprint,
        /// so a bad key hides the other problems; a null key throws inside StandardizeCode and is
        /// caught as INVALID_KEY.
        /// </summary>
        public ActivateReturnVal ActivateKey(string key, string packageName, string fingerprint,
            FingerprintType type, ResponseCallback<ActivationResult> callback)
        {
            string formattedKey;
            try
            {
                formattedKey = StandardizeCode(key);
                if (!CheckCode(formattedKey))
                {
                    return ActivateReturnVal.INVALID_KEY;
                }
            }
            catch (Exception e)
            {
                e.ToString();
                return ActivateReturnVal.INVALID_KEY;
            }
            
            if (formattedKey == null)
            {
                return ActivateReturnVal.INVALID_KEY;
            }

            if (string.IsNullOrEmpty(packageName))
            {
                return ActivateReturnVal.INVALID_PACKAGE;
            }
            
            if (string.IsNullOrEmpty(fingerprint))
            {
                return ActivateReturnVal.INVALID_FINGERPRINT;
            }
            
            var request = new ActivationRequest(formattedKey.ToString(), packageName, fingerprint, type, GetKey());
            
            string stringToSend = JsonConvert.SerializeObject(request);

            string cDecr = EncryptString(GetSecret(), stringToSend);
            EDULogger.Log("cDecr:"+cDecr,EDULogger.USER_MESSAGE_TAG);

            this.StartCoroutine(CallEncryptedWebRequest(StringTable.GetString88(), request, TIMEOUT_ACTIVATE, callback));
            return ActivateReturnVal.SENT;
        }
        
        /// <summary>
        /// Accepts three hyphen-separated parts of exactly three characters after trimming:
        /// abc-def-ghi passes, abc-defg-hi and abc-def fail, and "abc -def-ghi" passes with its
        /// space kept in the key that is sent.
        /// </summary>
        private bool CheckCode(string formattedKey)
        {
            string[] s = formattedKey.Split('-');
            if (s.Length != 3)
            {
                return false;
            }

            for (int i = 0; i < s.Length; i++)
            {
              if (s[i].Trim().Length != 3)
              {
                  return false;
              }
            }

            return true;
        }

        /// <summary>
        /// Lowercases and trims, then turns every dash into '-'. When the count of dashes is not
        /// two, it inserts hyphens after the third and sixth characters of any input of nine or
        /// more. ABCDEFGHI becomes abc-def-ghi, but ab-cdefghi (one dash) becomes ab--cde-fghi,
        /// which CheckCode then rejects; shorter inputs are left as they are.
        /// </summary>
        private string StandardizeCode(string input)
        {
            string re = input.ToLower().Trim();
            var newCode = new char[re.Length];
            int count = 0;
            // Besides dash punctuation, this list catches the minus sign, which Unicode files as a
            // math symbol.
            string[] hyphen = new string[]
            {
                "-", 
                "−",
                "﹣",
                "－"
            };
            for (int i = 0; i < re.Length; i++)
            {
                var ch = re[i];
                if (Char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.DashPunctuation || hyphen.Contains(ch.ToString()))
                {
                    count++;
                    newCode[i] = '-';
                }
                else
                {
                    newCode[i] = ch;
                }
            }

            string result = new string(newCode);
            if (count != 2 && result.Length >= 9)
            {
                result = result.Substring(0, 3) + '-' + result.Substring(3, 3) + '-' + result.Substring(6);
            }
            
            return result;
        }

        
        private IEnumerator CallEncryptedWebRequest<T0,T1>(string relativePath, T0 request, int timeoutSeconds, ResponseCallback<T1> callback) where T0 : APIRequest
        {
            UnityWebRequest w;
            if (request.IsBodyEncrypted)
            {
                string stringToSend = JsonConvert.SerializeObject(request);

                string cDecr = EncryptString(GetSecret(), stringToSend);
                // Post with a string body URL-escapes it before sending, so the receiver must
                // unescape it before Base64 decoding; the header set next replaces the form
                // content type.
                w = UnityWebRequest.Post(GetHost() + relativePath, cDecr);
                w.SetRequestHeader("Content-Type", "text/plain");
            }
            else
            {
                var sdData = JsonConvert.SerializeObject(request);
                w = UnityWebRequest.Post(GetHost() + relativePath, sdData);
                w.SetRequestHeader("Content-Type", "application/json");
            }
            
            
            w.timeout = timeoutSeconds;
            yield return CallWebRequest(w, callback);
        }
        
        private IEnumerator CallWebRequest<T>(UnityWebRequest webRequest, ResponseCallback<T> callback)
        {
            webRequest.SetRequestHeader("Accept", "application/json");
            webRequest.SetRequestHeader("Api-Key", StringTable.GetString179());
            webRequest.SendWebRequest();

            // Polls once per frame until done, then waits one more frame before reading the
            // result.
            while (!webRequest.isDone)
            {
                yield return null;
            }
            yield return null;
            bool wasCallback = false;
            // Success means no connection error and no HTTP error. A 4xx or 5xx reply therefore
            // goes to the else branch as a network failure, while a 200 whose Status is ERROR is
            // passed on with networkFail false.
            if (webRequest.result == UnityWebRequest.Result.Success)
            {

                try
                {
                    var response = JsonConvert.DeserializeObject<APIResponse<T>>(webRequest.downloadHandler.text);

                    callback(response, false);
                    wasCallback = true;
                }
                catch (Exception e)
                {
                    EDULogger.LogError("API CALL Return exception " + e.Message, EDULogger.USER_MESSAGE_TAG);
                }
                
            }
            else
            {
                EDULogger.LogError("error while call API "+ webRequest.result.ToString(), EDULogger.USER_MESSAGE_TAG);
                EDULogger.LogError("error while call API reason "+ webRequest.error, EDULogger.USER_MESSAGE_TAG);
                var errResponse = new APIResponse<T>();
                errResponse.Status = APIStatus.ERROR;
                errResponse.Data = default(T);
                errResponse.Message = "Network Fail " + webRequest.result.ToString();
                callback(errResponse, true);
                wasCallback = true;
            }

            // Reached when the reply arrived but did not deserialize; the caller still gets an
            // ERROR response.
            if (!wasCallback)
            {
                var errResponse = new APIResponse<T>();
                errResponse.Status = APIStatus.ERROR;
                errResponse.Message = "Network Fail " + webRequest.error;
                errResponse.Data = default(T);
                callback(errResponse, true);                
            }

            webRequest.Dispose();
        }
        
        private IEnumerator CallDecryptedWebRequest<T1>(string relativePath, int timeoutSeconds, ResponseCallback<T1> callback)
        {
            UnityWebRequest w = UnityWebRequest.Get(GetHost() + relativePath);
            w.timeout = timeoutSeconds;
            yield return CallWebRequest(w, callback);
        }

        /// <summary>
        /// Uses AES with the 32-byte key, so AES-256, in ECB mode with PKCS7 padding and no IV; the
        /// same message always gives the same output. A 20-byte message pads to two 16-byte blocks,
        /// 32 bytes, which Base64 writes as 44 characters. A key whose UTF-8 form is not 32 bytes
        /// throws ArgumentException.
        /// </summary>
        private static String EncryptString(String Key, String Message)
        {
            Byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(Key);
            Byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(Message);
            if (keyArray.Length != 32)
            {
                throw new ArgumentException("key must be 32 bytes ");
            }
            using (Aes rDel = Aes.Create())
            {
                rDel.Key = keyArray;
                rDel.Mode = CipherMode.ECB;
                rDel.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform cTransform = rDel.CreateEncryptor())
                {
                    return Convert.ToBase64String(cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length));
                }
            }
        }
    }


}
