/*
 * Activates a license key through ActivationClient, checks the signed result against the local
 * package name and fingerprint, and stores the accepted result on disk and in PlayerPrefs.
 * Activate sends the request and reports to the caller's ActivateCallback, either at once when the
 * client rejects the input or later through ActivationHandler when the response arrives. An
 * ActivationResult is accepted only when Verify passes its signature check and its package name
 * and fingerprint match the caller's after lower-casing and trimming. Save writes one JSON text to
 * a Documents file, to an optional copy under the system drive and to PlayerPrefs. Load reads the
 * Documents and PlayerPrefs copies back, prefers a verified disk copy and rewrites both stores
 * whenever they did not agree.
 */
using System;
using UnityEngine;
using SelbeRio.Interface.DRM.Code.V4.API;
using SelbeRio.Interface.DRM.Code.V4.API.Serializable;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelbeRio.Common.Logging;
using App.Strings;
using ActivationService;

namespace SelbeRio.Interface.DRM.Code.V4.Activation
{
    [MustUseEDULogger]
    public class Activation
    {
        /// <summary>
        /// Receives the final status, the verified result (null on every failure path) and whether
        /// the failure came from the transport rather than from the server's answer.
        /// </summary>
        public delegate void ActivateCallback(ActivationStatusCode statusCode, ActivationResult result, bool isTransmitError);
        /// <summary>
        /// Starts activation for key and packageName using the fingerprint held by storage. The
        /// callback runs exactly once per path shown here: synchronously with a mapped error when
        /// ActivateKey does not report SENT, or from OnActivationResponse with the outcome of
        /// ActivationHandler.
        /// </summary>
        public static void Activate(string key, string packageName, IFingerprintStorage storage, ActivateCallback callback)
        {
            var result = ActivationClient.GetInstance().ActivateKey(key, packageName, storage.Fingerprint, storage.FingerprintType, new ActivationClient.ResponseCallback<ActivationResult>(OnActivationResponse));

            // Local function so the response handler captures packageName, storage, callback and
            // key without extra state; it reads storage.Fingerprint when the response arrives, not
            // when the request was sent.
            void OnActivationResponse(APIResponse<ActivationResult> resp, bool isTransmitError)
            {
                ActivationHandler(resp, isTransmitError, packageName, storage.Fingerprint, callback, key);
            }

            // Any return value other than SENT means the request never went out, so no response
            // callback is expected and the caller is told directly. Values without a matching case
            // become UNKNOWN_ERROR.
            if (result != ActivateReturnVal.SENT)
            {
                var error = result switch
                {
                    ActivateReturnVal.INVALID_KEY => ActivationStatusCode.INVALID_KEY,
                    ActivateReturnVal.INVALID_FINGERPRINT => ActivationStatusCode.INVALID_FINGERPRINT,
                    ActivateReturnVal.INVALID_PACKAGE => ActivationStatusCode.INVALID_PACKAGE,
                    _ => ActivationStatusCode.UNKNOWN_ERROR
                };
                EDULogger.LogError(StringTable.GetString61() + error.ToString(), StringTable.GetString1());
                callback(error, null, false);
            }
        }
        
        /// <summary>
        /// Turns a response into one callback call, checked in this order: transport error, then
        /// missing response, then a server OK with data that must also pass Verify, and finally any
        /// other answer, whose Message is mapped to a status code. Each branch returns right after
        /// its callback so only one status is ever reported.
        /// </summary>
        private static void ActivationHandler(APIResponse<ActivationResult> apiResponse, bool isTransmitError, string packageName, string fingerprint, ActivateCallback callback, string serial)
        {
            // Keeps only the last four characters of the key for logging, for example "ABCD1234"
            // becomes "****1234"; keys of four characters or fewer, null or empty all log as
            // "****".
            var maskedSerial = string.IsNullOrEmpty(serial) || serial.Length <= 4 ? "****" : "****" + serial.Substring(serial.Length - 4);

            if (isTransmitError)
            {
                EDULogger.LogError(StringTable.GetString62() + maskedSerial + StringTable.GetString63(), StringTable.GetString1());
                callback(ActivationStatusCode.NETWORK_ERROR, null, true);
                return;
            }
            
            if (apiResponse == null)
            {
                EDULogger.LogError(StringTable.GetString62() + maskedSerial + StringTable.GetString64(), StringTable.GetString1());
                callback(ActivationStatusCode.UNKNOWN_ERROR, null, false);
                return;
            }
            
            // Data is checked against the package name and fingerprint that were sent, so a signed
            // answer issued for another machine or package is rejected as VERIFY_FAIL.
            if (apiResponse.Status == APIStatus.OK && apiResponse.Data != null)
            {
                var verifyParam = new ActivationVerifyParam(packageName, fingerprint);
                if (apiResponse.Data.Verify(verifyParam))
                {
                    EDULogger.Log(StringTable.GetString65() + maskedSerial + StringTable.GetString66(), StringTable.GetString1());
                    callback(ActivationStatusCode.SUCCESS, apiResponse.Data, false);
                    return;
                }
                else
                {
                    EDULogger.LogError(StringTable.GetString62() + maskedSerial + StringTable.GetString67(), StringTable.GetString1());
                    callback(ActivationStatusCode.VERIFY_FAIL, null, false);
                    return;
                }
            }
            else
            {
                // Covers a non-OK status and an OK status with null Data alike; in the second case
                // Message may not name any status code, which ConvertErrorEnum turns into
                // UNKNOWN_ERROR.
                EDULogger.LogError(StringTable.GetString62() + maskedSerial + StringTable.GetString68() + apiResponse.Message, StringTable.GetString1());
                callback(ConvertErrorEnum(apiResponse.Message), null, false);
                return;
            }
        }

        /// <summary>
        /// Maps a server message to the ActivationStatusCode whose name it equals exactly and
        /// case-sensitively, so "INVALID_KEY" maps to INVALID_KEY while "invalid_key", null or an
        /// empty message give UNKNOWN_ERROR.
        /// </summary>
        private static ActivationStatusCode ConvertErrorEnum(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                foreach (ActivationStatusCode statusCode in Enum.GetValues(typeof(ActivationStatusCode)))
                {
                    if (statusCode.ToString() == message)
                    {
                        return statusCode;
                    }
                }
            }
            return ActivationStatusCode.UNKNOWN_ERROR;
        }
    }
    /// <summary>
    /// Signed activation record returned by the server and persisted locally. Its public fields are
    /// what gets serialized to JSON and what VerifySignature is given, so renaming or reordering
    /// them changes both the stored format and the signature input.
    /// </summary>
    [MustUseEDULogger]
    public class ActivationResult : SingedResponseData
    {
        public string LicenseKey;
        public int ActivationID;
        
        public string Fingerprint;
        public string PackageName;
        
        public FingerprintType AuthType;
        
        public int NONCE;
        /// <summary>
        /// Accepts only an ActivationVerifyParam with non-blank values. The signature over the
        /// record's own fields is checked first, then the package name and fingerprint are compared
        /// with the caller's after lower-casing and trimming both sides, so " Com.App " matches
        /// "com.app". Any failure logs and returns false rather than throwing.
        /// </summary>
        public override bool Verify(object param)
        {
            if (param == null || !(param is ActivationVerifyParam))
            {
                EDULogger.LogError(StringTable.GetString132(), StringTable.GetString1());
                return false;
            }

            var verify = (ActivationVerifyParam)param;
            
            if (string.IsNullOrWhiteSpace(verify.Fingerprint) || string.IsNullOrWhiteSpace(verify.PackageName))
            {
                EDULogger.LogError(StringTable.GetString133(), StringTable.GetString1());
                return false;
            }
            
            // The caller's values are normalised once here; the stored values are normalised at
            // each comparison below and are never changed on the record itself.
            var packagename = verify.PackageName.ToLower().Trim();
            var fingerprint = verify.Fingerprint.ToLower().Trim();
            
            // The signature is checked on the raw stored values, before any normalisation, so the
            // comparisons below only run for a record whose fields are exactly as signed.
            if (!VerifySignature(
                LicenseKey,
                ActivationID.ToString(),
                this.Fingerprint,
                PackageName,
                NONCE.ToString()
            )) return false;

            if (packagename != PackageName.ToLower().Trim())
            {
                EDULogger.LogError(StringTable.GetString134(), StringTable.GetString1());
                return false;
            }

            if (fingerprint != this.Fingerprint.ToLower().Trim())
            {
                EDULogger.LogError(StringTable.GetString135(), StringTable.GetString1());
                return false;
            }

            return true;
        }
        public readonly string Version = StringTable.GetString136();
        
        #region 保存逻辑
    
        /// <summary>
        /// Private so code outside this class cannot construct a record with new; instances come
        /// from JSON deserialization.
        /// </summary>
        private ActivationResult() { }
        
        /// <summary>
        /// Writes this record as JSON to the Documents copy, to an optional system-drive copy and
        /// finally to PlayerPrefs. File errors are logged and never thrown, and the PlayerPrefs
        /// write at the end happens whatever the file writes did.
        /// </summary>
        public void Save(string saveFolderName)
        {
            string volumePath = null;
            var safeDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), saveFolderName);

            var systemDriveRoot = Path.GetPathRoot(Environment.SystemDirectory);
            // The second copy is only written when this fixed directory already exists under the
            // system drive root; it is never created here, and its file name is PackageName plus a
            // fixed suffix.
            if (!string.IsNullOrWhiteSpace(systemDriveRoot) && Directory.Exists(Path.Combine(systemDriveRoot, StringTable.GetString27(), StringTable.GetString28(), StringTable.GetString137())))
            {
                volumePath = Path.Combine(systemDriveRoot, StringTable.GetString27(), StringTable.GetString28(), StringTable.GetString137(), PackageName + StringTable.GetString138());
            }

            // 持久化：Documents 目录（主目录）
            var docLicenseFile = Path.Combine(safeDir, StringTable.GetString139());
            

            // Serialized once so that every location receives identical text, which ReadLicense
            // later relies on when it compares the disk and PlayerPrefs copies.
            string licenseJson = JsonConvert.SerializeObject(this);
            try
            {
                // 确保目录存在
                if (!Directory.Exists(safeDir))
                {
                    Directory.CreateDirectory(safeDir);
                }
    
                int retryCount = 0;
                bool isSaved = false;
                // Up to three attempts, retried only on IOException, with a one-second pause
                // between attempts: if attempts one and two fail, the third runs about two seconds
                // after the first, and if it also fails the error is logged and the loop ends with
                // retryCount at 3. Other exceptions leave the loop at once through the outer
                // catch.
                while (retryCount < 3 && !isSaved)
                {
                    try
                    {
                        File.WriteAllText(docLicenseFile, licenseJson);
                        if (!string.IsNullOrWhiteSpace(volumePath))
                        {
                            // A failure on the second copy is ignored and does not cause a retry;
                            // only the Documents write decides isSaved.
                            try{
                                File.WriteAllText(volumePath, licenseJson);
                            }catch {
                            }
                        }
                        isSaved = true;
                    }
                    catch (IOException ioEx)
                    {
                        ioEx.ToString();
                        retryCount++;
                        if (retryCount < 3)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        else
                        {
                            EDULogger.LogError(StringTable.GetString140() + ioEx.Message, StringTable.GetString1());
                        }
                    }
                }
                
            }
            catch (Exception e)
            {
                e.ToString();
                EDULogger.LogError(StringTable.GetString141() + e.Message, StringTable.GetString1());
            }
            
            // 持久化：PlayerPrefs（最后一个保险）
            PlayerPrefs.SetString(StringTable.GetString142(), licenseJson);
        }
        /// <summary>
        /// Returns the license read by ReadLicense, or null when none passed. When the two copies
        /// were not both valid and identical but at least one was usable, the returned record is
        /// saved again, which rewrites both stores from the accepted copy. For example, a verified
        /// disk file with no PlayerPrefs entry gives SUCCESS_DISK and restores the PlayerPrefs
        /// copy.
        /// </summary>
        public static ActivationResult Load(string saveFolderName, string packageName, string fingerPrint, out ActivationLoadStatus? status)
        {
            bool licenseFileExist, prefsCopyExist, licenseValid = false;
            var fileResult = ReadLicense(saveFolderName, packageName, fingerPrint, out licenseFileExist, out prefsCopyExist, out licenseValid, out status);

            if (licenseFileExist != prefsCopyExist || !licenseValid)
            {
                // ReadLicense returns null only when both flags end false, so Save is never
                // reached with a null record.
                if (licenseFileExist || prefsCopyExist)
                {
                    EDULogger.Log(StringTable.GetString143(), StringTable.GetString1());
                    fileResult.Save(saveFolderName);
                }
            }
            return fileResult;
        }
        /// <summary>
        /// Reads the Documents file and the PlayerPrefs entry, keeps the ones that are valid JSON
        /// and picks a result: a disk copy that deserializes and verifies wins, otherwise a
        /// verified PlayerPrefs copy. The out flags report which copies were kept, crossCheckValid
        /// is true only when both texts were identical, and status tells which path was taken.
        /// </summary>
        private static ActivationResult ReadLicense(string saveFolderName, string packageName, string fingerPrint, out bool licenseFileValid, out bool prefsCopyValid, out bool crossCheckValid, out ActivationLoadStatus? status)
        {
            string licenseFileText = null;
            string prefsText = null;
            
            ActivationResult licenseFileResult = null;
            ActivationResult prefsResult = null;
            
            licenseFileValid = false;
            prefsCopyValid = false;

            crossCheckValid = false;
            
            
            status = null;
            
            string licenseFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), saveFolderName, StringTable.GetString139());
            var verifyParam = new ActivationVerifyParam(packageName, fingerPrint);

            // 检查文件
            if (File.Exists(licenseFilePath))
            {
                try
                {
                    licenseFileText = File.ReadAllText(licenseFilePath);
                    // At this point the flag only means the file holds parseable JSON; it is
                    // narrowed below once the record is deserialized and verified.
                    licenseFileValid = IsJsonValid(licenseFileText);
                }
                catch (Exception e)
                {
                    e.ToString();
                    EDULogger.LogWarning(StringTable.GetString144() + e.Message, StringTable.GetString1());
                }
            }

            // 检查 PlayerPrefs
            if (PlayerPrefs.HasKey(StringTable.GetString142()))
            {
                prefsText = PlayerPrefs.GetString(StringTable.GetString142());
                prefsCopyValid = IsJsonValid(prefsText);
            }
            else
            {
                // A provisional status that later branches may replace, for example with
                // SUCCESS_DISK when the disk copy verifies.
                status = ActivationLoadStatus.PREFS_INIT_INVALID;
            }

            // Neither store has parseable JSON, so nothing is deserialized and the caller gets
            // null with NO_LICENSE_FOUND.
            if (!licenseFileValid && !prefsCopyValid)
            {
                EDULogger.Log(StringTable.GetString145(), StringTable.GetString1());
                status = ActivationLoadStatus.NO_LICENSE_FOUND;
                
                return null;
            }
            
            
            // Byte-for-byte identical text in both stores; when that holds, a verdict on the disk
            // copy also applies to the PlayerPrefs copy, which is why the failure branches below
            // drop both.
            if (licenseFileValid && prefsCopyValid && licenseFileText == prefsText)
            {
                crossCheckValid = true;
            }

            
            // JSON that parses but is not a usable record, such as "[1]" or "null", fails in
            // DeserializeObject or Verify and goes to the catch, the same as a record that fails
            // verification.
            if (licenseFileValid)
            {
                try
                {
                    licenseFileResult = JsonConvert.DeserializeObject<ActivationResult>(licenseFileText);
                    if (!licenseFileResult.Verify(verifyParam))
                    {
                        EDULogger.LogWarning(StringTable.GetString146(), StringTable.GetString1());
                        licenseFileValid = false;

                        // With identical copies there is no point trying PlayerPrefs, so the whole
                        // load fails with VALIDATION_FAILED_DISK; otherwise control falls through
                        // to the PlayerPrefs check.
                        if (crossCheckValid)
                        {
                            prefsCopyValid = false;
                            status = ActivationLoadStatus.VALIDATION_FAILED_DISK;
                            licenseFileResult = null;
                            return licenseFileResult;
                        }
                    }
                    else
                    {
                        licenseFileValid = true;

                        // The PlayerPrefs copy is only confirmed when it matched the disk text; if
                        // it differed, its flag stays as set from the JSON check and Load rewrites
                        // it.
                        if (crossCheckValid)
                        {
                            prefsCopyValid = true;
                        }

                        status = ActivationLoadStatus.SUCCESS_DISK;
                        return licenseFileResult;
                    }
                }
                catch (Exception e)
                {
                    EDULogger.LogWarning(StringTable.GetString147() + e.Message, StringTable.GetString1());
                    licenseFileValid = false;

                    if (crossCheckValid)
                    {
                        prefsCopyValid = false;
                        status = ActivationLoadStatus.PARSE_FAILED_DISK;
                        licenseFileResult = null;
                        return licenseFileResult;
                    }
                }
            }

            // Reached only when the disk copy was missing, unparseable or rejected and the two
            // texts were not identical.
            if (prefsCopyValid)
            {
                try
                {
                    prefsResult = JsonConvert.DeserializeObject<ActivationResult>(prefsText);
                    // The throw sends a failed verification to the same catch as a parse error;
                    // the catch keeps VALIDATION_FAILED_PREFS, and an earlier status such as
                    // PREFS_INIT_INVALID or none at all decides whether PARSE_FAILED_PREFS is
                    // recorded.
                    if (!prefsResult.Verify(verifyParam))
                    {
                        status = ActivationLoadStatus.VALIDATION_FAILED_PREFS;
                        throw new Exception(StringTable.GetString148());
                    }
                }
                catch (Exception e)
                {
                    e.ToString();
                    prefsCopyValid = false;
                    EDULogger.LogWarning(StringTable.GetString149() + e.Message, StringTable.GetString1());
                    
                    if (!status.HasValue)
                    {
                        status = ActivationLoadStatus.PARSE_FAILED_PREFS;
                    }
                }
            }

            if (licenseFileValid && prefsCopyValid)
            {
                status = ActivationLoadStatus.SUCCESS_DISK;
                return licenseFileResult;
            }
            // A verified PlayerPrefs copy gives SUCCESS_PREFS; otherwise the most specific status
            // already set is kept, and UNKNOWN_ERROR is used only when no branch set one.
            if (prefsCopyValid)
            {
                status = ActivationLoadStatus.SUCCESS_PREFS;
            }
            else if (status.HasValue)
            {
                // keep status
            }
            else
            {
                status = ActivationLoadStatus.UNKNOWN_ERROR;
            }

            if (status == ActivationLoadStatus.SUCCESS_PREFS && prefsResult == null)
            {
                status = ActivationLoadStatus.PREFS_NULL_BUT_VALID;
            }

            // The PlayerPrefs record is returned only when it passed; every other path that
            // reaches this point returns null.
            if (prefsCopyValid)
                return prefsResult;
            else
                return null;
        }

        // 校验是否为有效 JSON 字符串
        private static bool IsJsonValid(string content)
        {
            // Blank input is rejected before parsing. Both objects and arrays count as valid, so
            // "[]" passes while "{" fails; only JsonReaderException is treated as invalid JSON.
            if (string.IsNullOrWhiteSpace(content))
                return false;

            try
            {
                // 尝试解析为 JToken（可表示对象或数组）
                JToken.Parse(content);
                return true; // 解析成功，格式合法
            }
            catch (JsonReaderException)
            {
                return false; // 解析失败，非法 JSON
            }
        }

        /// <summary>
        /// Removes the Documents license file and the PlayerPrefs entry, logging the given reason
        /// first. A failed file delete is logged and does not stop removal of the PlayerPrefs
        /// entry; the extra copy that Save may write under the system drive root is not touched
        /// here.
        /// </summary>
        public static void Delete(string reason, string saveFolder)
        {
            EDULogger.Log(StringTable.GetString150() + reason, StringTable.GetString16(), StringTable.GetString1());
            var docLicenseFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), saveFolder, StringTable.GetString139());

            if (File.Exists(docLicenseFile))
            {
                try
                {
                    File.Delete(docLicenseFile);
                }
                catch (Exception e)
                {
                    e.ToString();
                    EDULogger.LogError(StringTable.GetString151() + e.Message, StringTable.GetString1());
                }
            }
            if (PlayerPrefs.HasKey(StringTable.GetString142()))
            {
                PlayerPrefs.DeleteKey(StringTable.GetString142());
                // Flushes PlayerPrefs so the removed key does not come back if the application
                // exits before Unity saves on its own.
                PlayerPrefs.Save();
            }
        }
        #endregion
    }
    /// <summary>
    /// Carries the caller's package name and fingerprint into ActivationResult.Verify, which
    /// requires both to be non-blank and normalises them itself; this class stores them unchanged.
    /// </summary>
    public class ActivationVerifyParam
    {
        public string PackageName;
        public string Fingerprint;

        public ActivationVerifyParam(string packageName, string fingerprint)
        {
            PackageName = packageName;
            Fingerprint = fingerprint;
        }
    }
}
