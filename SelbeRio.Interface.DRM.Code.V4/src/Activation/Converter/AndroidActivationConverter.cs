/*
 * Android variant of the v3 to v4 conversion. It decrypts each collected v3 payload and takes the
 * first whose JSON has the big key and a non-empty single key. It then passes that key to
 * Activation.Activate. The activation callback saves a successful result under the app's
 * persistent data path and reports a ConverterErrorCode through UpdateComplete.
 */
using System;
using Newtonsoft.Json.Linq;
using SelbeRio.Common.Logging;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using UnityEngine;

namespace SelbeRio.Interface.DRM.Code.V4.Activation.Converter
{
    public class AndroidActivationConverter : ActivationConverter
    {
        public string ERROR_OCCURED = "ERROR OCCURED: ";
        
        public AndroidActivationConverter(string myDocumentsFolder) : base(myDocumentsFolder)
        {
        }

        /// <summary>
        /// A true return only means activation was started; success or failure arrives later via
        /// UpdateComplete. False is returned with no event raised.
        /// </summary>
        public override bool ConvertToV4(string packageName, IFingerprintStorage fingerprintStorage)
        {
            string[] oldEncryptStrings = GetOldContent();
            if (oldEncryptStrings.Length == 0)
            {
                EDULogger.LogError("no file found for v3 key",EDULogger.USER_MESSAGE_TAG);
                return false;
            }
            
            JObject old = null;
            // A decryption exception only skips to the next candidate. An empty plaintext or
            // unparsable JSON returns false at once, so any later candidates are never tried.
            for (int i = 0; i < oldEncryptStrings.Length; i++)
            {
                try
                {
                    string s = DecryptV3(oldEncryptStrings[i]);
                    
                    if (string.IsNullOrEmpty(s))
                    {
                        EDULogger.LogError("v3 file not touch:",EDULogger.USER_MESSAGE_TAG);
                        return false;
                    }
                    
                    JObject jsonObj = null;
                    try
                    {
                        jsonObj = JObject.Parse(s);
                    }
                    catch (Exception e)
                    {
                        EDULogger.LogError("json cannot be parsed: "+e.Message,EDULogger.USER_MESSAGE_TAG);
                        return false;
                    }

                    if (jsonObj == null)
                    {
                        EDULogger.LogError("json ref is null ",EDULogger.USER_MESSAGE_TAG);
                        return false;
                    }

                    // A payload qualifies only when both the big key and a non-null, non-empty
                    // single key are present. A payload with the big key but an empty single key
                    // is logged and the loop moves on.
                    if (jsonObj.ContainsKey(AndroidJsonConstants.BIG_KEY))
                    {
                        JToken single = jsonObj[AndroidJsonConstants.KEY];
                        if (single != null && single.Type != JTokenType.Null && single.ToString() != string.Empty)
                        {
                            old = jsonObj;
                            break;
                        }
                        
                        EDULogger.LogError("big key found, but single key is empty ",EDULogger.USER_MESSAGE_TAG);
                        
                    }
                    else
                    {
                        EDULogger.LogError("no big key found ",EDULogger.USER_MESSAGE_TAG);
                    }
                }
                catch (Exception e)
                {
                    e.ToString();
                    EDULogger.Log("ignore error for now: parsing step",EDULogger.USER_MESSAGE_TAG);
                }
            }

            // Re-reads the key that was already validated in the loop. The extra check matters
            // only if the object changed in between.
            if (old != null)
            {
                try
                {
                    JToken single = old[AndroidJsonConstants.KEY];
                    if (single != null && single.Type != JTokenType.Null && single.ToString() != string.Empty)
                    {
                        // The method group resolves to the three-argument overload below, which
                        // serves as the activation callback.
                        Activation.Activate(single.ToString(), packageName, fingerprintStorage, UpgradeResultConvert);
                        return true;
                    }
                    EDULogger.LogError("single key is empty ",EDULogger.USER_MESSAGE_TAG);
                }
                catch (Exception e)
                {
                    EDULogger.LogError("json search error: "+e.Message,EDULogger.USER_MESSAGE_TAG);
                    return false;
                }
            }
            else
            {
                EDULogger.LogError("no json found ",EDULogger.USER_MESSAGE_TAG);
            }

            return false;
        }

        /// <summary>
        /// Collapses activation statuses into converter codes. For example, PARSE_FAIL,
        /// ONLINE_VERIFY_FAIL and VERIFY_FAIL all become VERIFY_FAIL, and KEY_FAIL_OTHER_DEVICE
        /// becomes ALREADY_UPGRADED_TO_DIFFERENT_FINGERPRINT. Anything not listed becomes UNKNOWN.
        /// </summary>
        private ConverterErrorCode UpgradeResultConvert(ActivationStatusCode code)
        {
            switch (code)
            {
                case ActivationStatusCode.SUCCESS:
                    return ConverterErrorCode.SUCCESS;
                case ActivationStatusCode.PARSE_FAIL:
                case ActivationStatusCode.ONLINE_VERIFY_FAIL:
                case ActivationStatusCode.VERIFY_FAIL:
                    return ConverterErrorCode.VERIFY_FAIL;
                case ActivationStatusCode.KEY_FAIL_OTHER_PACKAGE:
                case ActivationStatusCode.KEY_FAIL_NOT_FOUND:
                case ActivationStatusCode.INVALID_KEY:
                    return ConverterErrorCode.INVALID_KEY_ID;
                case ActivationStatusCode.KEY_FAIL_OTHER_DEVICE:
                    return ConverterErrorCode.ALREADY_UPGRADED_TO_DIFFERENT_FINGERPRINT;
                case ActivationStatusCode.INVALID_FINGERPRINT:
                    return ConverterErrorCode.INVALID_FINGERPRINT;
                case ActivationStatusCode.NETWORK_ERROR:
                    return ConverterErrorCode.NETWORK;
                case ActivationStatusCode.SQL_ERROR_3:
                case ActivationStatusCode.UNKNOWN_ERROR:
                default:
                    return ConverterErrorCode.UNKNOWN;
            }
        }

        /// <summary>
        /// Activation callback. On SUCCESS it saves the result before raising the event, so
        /// listeners can rely on it being stored. Any other code is logged and reported as failure
        /// with the mapped converter code. The offline flag is only logged.
        /// </summary>
        private void UpgradeResultConvert(ActivationStatusCode code, ActivationResult success, bool offline)
        {
            Debug.Log(code);
            Debug.Log(success);
            Debug.Log(offline);
            if (code == ActivationStatusCode.SUCCESS)
            {
                success.Save(Application.persistentDataPath);
                DispatchUpdateComplete(true, UpgradeResultConvert(code));
                return;
            }
            EDULogger.LogError(ERROR_OCCURED + "error from server: " + code.ToString() + " Check Other Logs",EDULogger.USER_MESSAGE_TAG);
            DispatchUpdateComplete(false, UpgradeResultConvert(code));
        }
    }
}
