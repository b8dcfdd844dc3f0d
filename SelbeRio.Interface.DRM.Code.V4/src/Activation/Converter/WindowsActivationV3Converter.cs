/*
 * Windows variant of the v3 to v4 conversion. It finds a decrypted v3 payload whose key parses as
 * a positive integer user id. It chooses a fingerprint type and server token depending on whether
 * an older fingerprint is stored in PlayerPrefs, then asks ActivationClient to upgrade the
 * license. The reply handler verifies the returned activation against the package and fingerprint,
 * saves it on success and raises UpdateComplete with a code, parsing one from the server message
 * on failure.
 */
using ActivationService;
using Newtonsoft.Json.Linq;
using SelbeRio.Common.Logging;
using SelbeRio.Interface.DRM.Code.V4.Activation;
using SelbeRio.Interface.DRM.Code.V4.API.Serializable;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using UnityEngine;

namespace SelbeRio.Interface.DRM.Code.V4.Activation.Converter
{
    [MustUseEDULogger]
    public class WindowsActivationV3Converter : ActivationConverter
    {
        public WindowsActivationV3Converter(string myDocumentsFolder) : base(myDocumentsFolder)
        {
        }

        /// <summary>
        /// True only means the upgrade request was sent. The final outcome comes through
        /// UpdateComplete, and a false return raises no event.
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
            for (int i = 0; i < oldEncryptStrings.Length; i++)
            {
                try
                {
                    // An empty plaintext or unparsable JSON returns false at once, while a
                    // decryption exception only moves on to the next candidate.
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
                    catch (System.Exception e)
                    {
                        EDULogger.LogError("json cannot be parsed: "+e.Message,EDULogger.USER_MESSAGE_TAG);
                        return false;
                    }

                    if (jsonObj == null)
                    {
                        EDULogger.LogError("json ref is null ",EDULogger.USER_MESSAGE_TAG);
                        return false;
                    }

                    // The key's presence is checked through the Android constants class, while the
                    // value is read through the Windows one.
                    if (jsonObj.ContainsKey(AndroidJsonConstants.BIG_KEY))
                    {
                        JToken single = jsonObj[WindowsJsonConstants.KEY];
                        int userId;
                        // The key must parse as an int above zero. For example, "42" qualifies,
                        // while "0", "-3" or "abc" are logged and the next candidate is tried.
                        if (single != null && single.Type != JTokenType.Null && int.TryParse(single.ToString(), out userId ) && userId > 0)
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
                catch (System.Exception e)
                {
                    e.ToString();
                    EDULogger.Log("ignore error for now: parsing step",EDULogger.USER_MESSAGE_TAG);
                }
            }

            if (old != null)
            {
                try
                {
                    // The type and token are chosen before the request, and the token is written
                    // to PlayerPrefs first. If the JSON lookup below then fails, the token stays
                    // written even though no request is sent.
                    FingerprintType type = FingerprintType.FingerprintPrimary;
                    // A stored old fingerprint switches the upgrade to the fallback fingerprint
                    // type and the current server token. Otherwise the primary type is kept and
                    // the old token is stored.
                    if (PlayerPrefs.HasKey(WindowsJsonConstants.FINGERPRINT))
                    {
                        EDULogger.Log("old fingerprint found, will be upgraded", EDULogger.USER_MESSAGE_TAG);
                        type = FingerprintType.FingerprintFallback;
                        PlayerPrefs.SetString(WindowsJsonConstants.SERVER_TOKEN_KEY, WindowsJsonConstants.SERVER_TOKEN);
                    }
                    else
                    {
                        PlayerPrefs.SetString(WindowsJsonConstants.SERVER_TOKEN_KEY, WindowsJsonConstants.SERVER_TOKEN_OLD);
                    
                    }

                    
                    
                    JToken single = old[WindowsJsonConstants.KEY];
                    int userId;
                    if (single != null && single.Type != JTokenType.Null && int.TryParse(single.ToString(), out userId ) && userId > 0)
                    {
                        // The fingerprint passed to the request is read now, but the lambda reads
                        // fingerprintStorage.Fingerprint again when the reply arrives.
                        // Verification therefore uses the value current at that time.
                        ActivationClient.GetInstance().UpgradeLicense(userId, packageName, fingerprintStorage.Fingerprint, type,
                            (response, networkFail) => UpgradeResultConvert(response, networkFail, packageName, fingerprintStorage.Fingerprint));
                        return true;
                    }
                    EDULogger.LogError("single key is empty ",EDULogger.USER_MESSAGE_TAG);
                }
                catch (System.Exception e)
                {
                    EDULogger.LogError("json search error: "+e.Message,EDULogger.USER_MESSAGE_TAG);
                }
            }
            else
            {
                EDULogger.LogError("no json found ",EDULogger.USER_MESSAGE_TAG);
            }

            return false;
        }

        /// <summary>
        /// Reply handler. A network failure reports NETWORK without touching the response. An OK
        /// status with data is verified, and anything else is turned into a code from the message.
        /// The default parameters matter only when called without the lambda.
        /// </summary>
        private void UpgradeResultConvert(APIResponse<ActivationResult> response, bool networkFail, string packageName = "", string fingerprint = "")
        {
           if (networkFail)
           {
               DispatchUpdateComplete(false, ConverterErrorCode.NETWORK);
               return;
           }

           // An OK status with null data falls to the error branch, where an empty message yields
           // UNKNOWN.
           if (response.Status == APIStatus.OK && response.Data != null)
           {
               ActivationVerifyParam param = new ActivationVerifyParam(packageName, fingerprint);
               bool verify = response.Data.Verify(param);
               // The event is raised before the result is saved, so listeners run while the save
               // has not yet happened.
               DispatchUpdateComplete(verify, verify ? ConverterErrorCode.SUCCESS : ConverterErrorCode.VERIFY_FAIL);
               EDULogger.Log(verify ? "upgrade success" : "upgrade fail", EDULogger.USER_MESSAGE_TAG);
               if (verify)
               {
                   // Unlike the Android path, the result is saved using the Documents folder name
                   // passed to the constructor rather than the persistent data path.
                   response.Data.Save(MyDocumentsFolderName);
               }
           }
           else
           {
               if (string.IsNullOrEmpty(response.Message))
               {
                   EDULogger.LogError("no error message found",EDULogger.USER_MESSAGE_TAG);
               }
               else
               {
                   EDULogger.LogError("Error message Found "+response.Message,EDULogger.USER_MESSAGE_TAG);
               }
                
                
               DispatchUpdateComplete(false, FindServerErrorCode(response.Message));
               
           }
        }

        /// <summary>
        /// Extracts a converter code from a server message. Messages that are empty or lack
        /// APIConstants.CODE_SPLITTER give UNKNOWN.
        /// </summary>
        private ConverterErrorCode FindServerErrorCode(string message)
        {
            if (string.IsNullOrEmpty(message) || !message.Contains(APIConstants.CODE_SPLITTER))
            {
                return ConverterErrorCode.UNKNOWN;
            }

            // The text after the first colon and before any second colon must match an enum name
            // exactly. Given the splitter is present, "failed:NETWORK:x" gives NETWORK, while
            // "failed: NETWORK" yields " NETWORK", matches nothing and returns UNKNOWN.
            string code = message.Split(':')[1];
            foreach (ConverterErrorCode e in System.Enum.GetValues(typeof(ConverterErrorCode)))
            {
                if (System.Enum.GetName(typeof(ConverterErrorCode),e) == code)
                {
                    return e;
                }
            }

            return ConverterErrorCode.UNKNOWN;
        }
    }
}
