/*
 * Keeps a per-machine fingerprint in the Windows registry, encrypted with a 32-byte validation key
 * read from a file, and exposes it through one shared instance. Init creates the instance once;
 * its constructor loads the key from a file on the Windows drive or from a backup under Unity's
 * persistent data path, then reads the fingerprint from the LocalMachine key, falls back to the
 * CurrentUser key and mirrors whichever it found into the other. When neither holds a decodable
 * value, a new GUID becomes the fingerprint and is written to both. Fingerprints written here are
 * encrypted by ConvertToInternalFingerprant and read back by TryDecodeInternalFingerprint, so both
 * need the key loaded first. IsUsable and State report the outcome; Instance throws until Init has
 * run.
 */
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using SelbeRio.Visual.Native.Helpers;
using SelbeRio.Data.Registry;
using Newtonsoft.Json;
using System.Diagnostics;
using SelbeRio.Common.Logging;
using App.Strings;
using ActivationService;
using Convert = System.Convert;
using Exception = System.Exception;

namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage
{
    [MustUseEDULogger]
    public class WindowsFingerprintStorage : IFingerprintStorage
    {
        #region 公开静态属性
        
        public static string RegistryPath => StringTable.GetString97();
        public static string FallbackRegistryPath => StringTable.GetString98();
        public static string ValidationKeyPath => StringTable.GetString99();
        public static string FallbackValidationKeyPartialPath => StringTable.GetString100();
        #endregion
        
        #region 私有静态字段
        
        // ReSharper disable once InconsistentNaming
        private static bool _isInitialized = false;
        
        /// <summary>
        /// Set only in the constructor, these record which backup source supplied the fingerprint
        /// and the key; GetStateDescription reports them.
        /// </summary>
        private readonly bool _isFallbackFingerprintUsed = false;
        private readonly bool _isFallbackValidationKeyUsed = false;
        
        /// <summary>
        /// Helpers are static and created by the first constructor, so they survive Reset and are
        /// shared by later instances and by HealState.
        /// </summary>
        private static IRegistryHelper _registry;
        private static IFileIOHelper _fileIO;
        
        private static WindowsFingerprintStorage s_instance;

        /// <summary>
        /// The validation key in use, 32 bytes with at least one non-zero byte; it is the AES key
        /// for every encrypt and decrypt of stored fingerprints and stays null when the constructor
        /// stops early.
        /// </summary>
        private readonly byte[] backupValidationKey;
        private bool _isUsable;
        private string _fingerprint;
        private FingerprintType _fingerprintType;
        private FingerprintStorageState _state;
        
        #endregion
    
        #region 公开静态属性和方法
        
        public static bool IsInitialized { get => _isInitialized; private set => _isInitialized = value; }
        /// <summary>
        /// Throws until Init has created the instance; Reset puts it back into that state.
        /// </summary>
        public static WindowsFingerprintStorage Instance
        {
            get
            {
                if (s_instance == null)
                {
                    throw new Exception(StringTable.GetString101());
                }

                return s_instance;
            }
        }
        
        /// <summary>
        /// Creates the singleton. Without an explicit type, a stored PlayerPrefs value decides
        /// between the fallback and primary type; an explicit type other than those two throws. A
        /// second call while an instance exists only logs an error and keeps the first instance and
        /// its type.
        /// </summary>
        public static void Init(FingerprintType? fingerprintType = null)
        {
            bool hasOldType = PlayerPrefs.GetString(StringTable.GetString102(), StringTable.GetString103()) == StringTable.GetString104();
            
            var storageType = fingerprintType ?? (hasOldType ? FingerprintType.FingerprintFallback : FingerprintType.FingerprintPrimary);

            if (fingerprintType != FingerprintType.FingerprintPrimary && fingerprintType != FingerprintType.FingerprintFallback && fingerprintType != null)
            {
                throw new Exception(StringTable.GetString105());
            }
                
            if (s_instance == null)
            {
                IsInitialized = true;
                s_instance = new WindowsFingerprintStorage(storageType);
            }
            else
            {
                EDULogger.LogError(StringTable.GetString106(), StringTable.GetString1());
            }
        }
        
        public bool IsUsable => _isUsable;
        public string Fingerprint { get => _fingerprint; private set => _fingerprint = value; }
        public FingerprintType FingerprintType { get => _fingerprintType; private set => _fingerprintType = value; }
        public FingerprintStorageState State { get => _state; private set => _state = value; }
        #endregion
    
        #region 构造函数和初始化相关方法

        /// <summary>
        /// Runs the whole setup in order: helpers, validation key, migration of the older
        /// LocalMachine value, registry read with cross-mirroring between the two hives, then
        /// generation of a new fingerprint if none was found. It returns early with IsUsable false
        /// if no key can be read or a new fingerprint cannot be stored; otherwise it ends HEALTHY
        /// with Fingerprint set.
        /// </summary>
        private WindowsFingerprintStorage(FingerprintType type)
        {
            // 设置指纹类型
            FingerprintType = type;
            
            #region 实例化依赖项
            
            if (_registry == null)
            {
                _registry = new RegistryHelper();
            }

            if (_fileIO == null)
            {
                _fileIO = new FileIOHelper();
            }
            
            #endregion
            
            #region 从文件读取校验密匙
            // 从文件读取校验密匙
            var validationKey = ReadValidationKey(Path.Combine(GetBackupFileVolume(), ValidationKeyPath.TrimStart('\\')));

            // A key read from the drive file is copied over the backup under persistentDataPath,
            // so the backup follows the drive copy; a failed copy is only logged.
            if (IsValidationKeyValid(validationKey))
            {
                // 从文件读取校验密钥成功 → 覆盖备份文件
                try
                {
                    var backupPath = Path.GetFullPath(Application.persistentDataPath + FallbackValidationKeyPartialPath);
                    _fileIO.WriteAllBytes(backupPath, validationKey); // 覆盖写入
                }
                catch
                {
                    EDULogger.LogWarning(StringTable.GetString107(), StringTable.GetString1());
                }
                
            }
            else
            {
                // 失败回退到应用数据存储
                EDULogger.Log(StringTable.GetString108(), StringTable.GetString1());
                var fallbackValidationKeyPath = Path.GetFullPath(Application.persistentDataPath + FallbackValidationKeyPartialPath);
                validationKey = ReadValidationKey(fallbackValidationKeyPath);

                if (IsValidationKeyValid(validationKey))
                {
                    _isFallbackValidationKeyUsed = true;
                }
            }
            
            // If neither source gave a valid key, nothing below can encrypt or decrypt, so the
            // instance stays unusable with Fingerprint null.
            if (!IsValidationKeyValid(validationKey))
            {
                SetState(false, FingerprintStorageState.FAILED_TO_READ_VALIDATION_KEY);
                State = FingerprintStorageState.FAILED_TO_READ_VALIDATION_KEY;
                EDULogger.LogError(StringTable.GetString109(), StringTable.GetString1());
                return;
            }

            // 将验证密钥保存
            backupValidationKey = validationKey;
            #endregion

            #region 从注册表中读取指纹
            // Any exception not handled inside ReadPrimaryFingerprint, such as the IOException for
            // an empty value, is logged here as a warning, and setup continues with the normal
            // registry read.
            try
            {
                ReadPrimaryFingerprint();
            }
            catch(Exception e)
            {
                EDULogger.LogWarning(StringTable.GetString110() + e.Message, StringTable.GetString1());
            }

            bool writeBackFingerprint = true;
            // A value decoded from LocalMachine is written back to CurrentUser re-encrypted, so
            // the backup key follows the primary; only if LocalMachine cannot be read is
            // CurrentUser tried.
            if (TryReadFingerprintFromRegistry(RegistryHive.LocalMachine, RegistryPath, out var fingerPrint))
            {
                writeBackFingerprint = false;

                try
                {
                    _registry.WriteString(RegistryHive.CurrentUser, FallbackRegistryPath, StringTable.GetString91(), ConvertToInternalFingerprant(fingerPrint));
                }
                catch
                {
                    EDULogger.LogWarning(StringTable.GetString111(), StringTable.GetString1());
                }
            }

            // fingerPrint is null here whenever the first read failed, so after this read it is
            // null only when neither hive gave a decodable value.
            if (writeBackFingerprint && TryReadFingerprintFromRegistry(RegistryHive.CurrentUser, FallbackRegistryPath, out fingerPrint))
            {
                EDULogger.Log(StringTable.GetString112(), StringTable.GetString1());
                _isFallbackFingerprintUsed = true;
                try
                {
                    // 用所能读到保存的旧序列号，重新初始化
                    _registry.WriteString(RegistryHive.LocalMachine, RegistryPath, StringTable.GetString91(), ConvertToInternalFingerprant(fingerPrint));
                }
                catch
                {
                    EDULogger.LogWarning(StringTable.GetString113(), StringTable.GetString1());
                }
            }
            #endregion
            
            // 指纹丢失的处理【全新容器、容器无有效记录】
            // 指纹不丢失时，不会触发该逻辑
            if (fingerPrint == null)
            {
                EDULogger.Log(StringTable.GetString114(), StringTable.GetString1());

                string fingerprintCandidate = GenerateFingerprintCandidate(out fingerPrint);
                
                if (!StoreFingerprint(fingerprintCandidate))
                {
                    EDULogger.LogError(StringTable.GetString115(), StringTable.GetString1());
                    SetState(false, FingerprintStorageState.FAILED_TO_CREATE_FINGERPRINT);
                    return;
                }
            }

            Fingerprint = fingerPrint;
            SetState(true, FingerprintStorageState.HEALTHY);
        }

        /// <summary>
        /// Converts a LocalMachine value that starts with a fixed prefix: it strips the prefix,
        /// Base64-decodes and decrypts the rest with a fixed key from the string table, checks the
        /// inner prefix, then re-encrypts the plain fingerprint with the validation key and writes
        /// it to both hives. Values without the prefix, or that fail to decode, decrypt or match,
        /// are left as they are and the method returns.
        /// </summary>
        private void ReadPrimaryFingerprint()
        {
            if (!_registry.ExistsWithNonEmptyValue(RegistryHive.LocalMachine, RegistryPath, StringTable.GetString91()))
                return;

            string base64Encrypted;
            try
            {
                 base64Encrypted = _registry.ReadString(RegistryHive.LocalMachine, RegistryPath, StringTable.GetString91());
            }
            catch
            {
                return;
            }

            if (String.IsNullOrEmpty(base64Encrypted))
            {
                throw new IOException(StringTable.GetString116());
            }
            
            // Values already in the format TryDecodeInternalFingerprint reads do not carry this
            // prefix, so they pass through this method unchanged.
            if(!base64Encrypted.StartsWith(StringTable.GetString117()))
                return;

            // 去掉前缀
            var base64Payload = base64Encrypted.Substring(StringTable.GetString117().Length);
            var secretKey = Encoding.ASCII.GetBytes(StringTable.GetString118());
            byte[] encryptedBytes;
            try
            {
                encryptedBytes = Convert.FromBase64String(base64Payload);
            }
            catch
            {
                EDULogger.LogWarning(StringTable.GetString119(), StringTable.GetString1());
                return;
            }

            string decrypted;
            using (Aes aes = Aes.Create())
            {
                aes.Key = secretKey;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;

                ICryptoTransform decryptor = aes.CreateDecryptor();

                byte[] decryptedBytes;
                try
                {
                    decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                }
                catch
                {
                    EDULogger.LogWarning(StringTable.GetString120(), StringTable.GetString1());
                    return;
                }

                string decryptedString = Encoding.UTF8.GetString(decryptedBytes);

                if (!decryptedString.StartsWith(StringTable.GetString121()))
                {
                    EDULogger.LogWarning(StringTable.GetString122(), StringTable.GetString1());
                    return;
                }

                decrypted = decryptedString.Substring(StringTable.GetString121().Length);
            }

            var primaryFingerprintCandidate = ConvertToInternalFingerprant(decrypted);

            if (StoreFingerprint(primaryFingerprintCandidate))
            {
                EDULogger.Log(StringTable.GetString123(), StringTable.GetString1());
            }
            else
            {
                EDULogger.LogWarning(StringTable.GetString124(), StringTable.GetString1());
            }
        }

        /// <summary>
        /// 当前验证密匙是否合法。当前的逻辑为：只要密匙非空且长度为32字节即通过。
        /// </summary>
        /// <param name="candidateValidationKey">验证密钥</param>
        /// <see cref="backupValidationKey"/>
        /// <returns></returns>
        private bool IsValidationKeyValid(byte[] candidateValidationKey)
        {
            if (candidateValidationKey != null && candidateValidationKey.Length == 32)
            {
                foreach (byte item in candidateValidationKey)
                {
                    // 如果存在非空白字符，就认为是合法的。
                    if (item != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the raw file bytes, or null when the file is missing or cannot be read; length
        /// and content are left to IsValidationKeyValid.
        /// </summary>
        private byte[] ReadValidationKey(string path)
        {
            // 从文件读取校验密钥
            if (!_fileIO.Exists(path))
                return null;

            try
            {
                var data = _fileIO.ReadAllBytes(path);

                return data;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes serial unchanged to both hives and returns true if at least one write succeeded,
        /// so a LocalMachine failure (for example without write access) is covered by the
        /// CurrentUser copy. Callers pass text already encrypted by ConvertToInternalFingerprant.
        /// </summary>
        private bool StoreFingerprint(string serial)
        {
            bool hasSuccessed = false;

            // 写入主注册表

            try
            {
                _registry.WriteString(RegistryHive.LocalMachine, RegistryPath, StringTable.GetString91(), serial);
                hasSuccessed = true;
            }
            catch (Exception e)
            {
                EDULogger.LogError(StringTable.GetString125() + e.Message, StringTable.GetString1());
            }
            
            try{

                _registry.WriteString(RegistryHive.CurrentUser, FallbackRegistryPath, StringTable.GetString91(), serial);
                hasSuccessed = true;
                EDULogger.Log(StringTable.GetString126(), StringTable.GetString1());
            }
            catch (Exception e)
            {
                EDULogger.LogError(StringTable.GetString127() + e.Message, StringTable.GetString1());
            }
            
            return hasSuccessed;
        }

        /// <summary>
        /// The out value is the plain 36-character GUID string that becomes Fingerprint, while the
        /// return value is its encrypted form for the registry.
        /// </summary>
        private string GenerateFingerprintCandidate(out string fingerprint)
        {
            var randomGuid = Guid.NewGuid().ToString();
            fingerprint = randomGuid;
            return ConvertToInternalFingerprant(randomGuid);
        }

        /// <summary>
        /// 将指纹序列号加密
        /// </summary>
        /// <param name="fingerprint"></param>
        /// <returns></returns>
        private string ConvertToInternalFingerprant(string fingerprint)
        {
            byte[] secretKey = this.backupValidationKey;
            string payload = StringTable.GetString121() + fingerprint;

            using (Aes aes = Aes.Create())
            {
                aes.Key = secretKey;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;

                ICryptoTransform encryptor = aes.CreateEncryptor();
                byte[] plainBytes = Encoding.UTF8.GetBytes(payload);
                var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                return Convert.ToBase64String(cipherBytes);
            }
        }

        /// <summary>
        /// 将加密后的指纹解密
        /// </summary>
        /// <param name="base64Encrypted"></param>
        /// <param name="fingerprint"></param>
        /// <returns></returns>
        private bool TryDecodeInternalFingerprint(string base64Encrypted, out string fingerprint)
        {
            byte[] secretKey = this.backupValidationKey;
            // Invalid Base64 throws here, outside the try below; TryReadFingerprintFromRegistry
            // catches that and reports failure.
            var encryptedBytes = Convert.FromBase64String(base64Encrypted);

            using (Aes aes = Aes.Create())
            {
                aes.Key = secretKey;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;

                ICryptoTransform decryptor = aes.CreateDecryptor();
                byte[] decryptedBytes;

                try
                {
                    decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                }
                catch
                {
                    fingerprint = null;
                    return false; // 解密失败
                }

                string decrypted = Encoding.UTF8.GetString(decryptedBytes);

                // The prefix added by ConvertToInternalFingerprant shows that decryption used the
                // right key; text without it is rejected even if decryption itself succeeded.
                if (decrypted.StartsWith(StringTable.GetString121()))
                {
                    fingerprint = decrypted.Substring(StringTable.GetString121().Length);
                    return true;
                }
                else
                {
                    fingerprint = null;
                    return false; // 前缀不匹配，视为非法数据
                }
            }
        }
        
        /// <summary>
        /// 自愈
        /// </summary>
        /// <returns></returns>
        public static bool HealState()
        {
            string watcherPath = Path.Combine(Application.dataPath, StringTable.GetString128());
            if (!_fileIO.Exists(watcherPath))
            {
                return false;
            }

            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = watcherPath,
                        UseShellExecute = true
                    }
                };
                process.Start();
                process.WaitForExit();
                return true;
            }
            catch (Exception e)
            {
                EDULogger.LogError(StringTable.GetString129() + e.Message, StringTable.GetString1());
                return false;
            }
        }

        /// <summary>
        /// Returns true with the decrypted fingerprint only when the value exists, is non-empty, is
        /// valid Base64, decrypts and carries the expected prefix; every other case returns false
        /// with null.
        /// </summary>
        private bool TryReadFingerprintFromRegistry(RegistryHive hive, string key, out string finalFingerPrint)
        {
            try{
                finalFingerPrint = null;
                if (!_registry.ExistsWithNonEmptyValue(hive, key, StringTable.GetString91()))
                {
                    return false;
                }
            }catch(Exception e)
            {
                EDULogger.LogError(StringTable.GetString130() + e.Message, StringTable.GetString1());
                finalFingerPrint = null;
                return false;
            }

            try{
                string base64Encrypted = _registry.ReadString(hive, key, StringTable.GetString91());
                return TryDecodeInternalFingerprint(base64Encrypted, out finalFingerPrint);
            }catch {
                return false;
            }
        }

        /// <summary>
        /// Takes the root of the Windows folder, for example "C:\\Windows" gives "C:\\", and uses a
        /// fixed value when the folder path is empty or shorter than three characters. The key path
        /// is trimmed of leading backslashes before Path.Combine because a rooted second argument
        /// would replace this drive root.
        /// </summary>
        private string GetBackupFileVolume()
        {
            var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            if (!String.IsNullOrEmpty(folderPath) && folderPath.Length >= 3)
            {
                return folderPath.Substring(0, 3);
            }

            return StringTable.GetString131();
        }

        #endregion
        
        #region 次级公开方法

        /// <summary>
        /// Returns JSON with the encrypted fingerprint, the key as Base64, the two backup flags and
        /// IsUsable; the key and the fingerprint must both have been set by a successful
        /// constructor.
        /// </summary>
        public string GetStateDescription()
        {
            var state = new StorageState
            {
                Fingerprint = ConvertToInternalFingerprant(this.Fingerprint),
                FallbackFingerprintUsed = _isFallbackFingerprintUsed,
                ValidationKeyUsed = Convert.ToBase64String(backupValidationKey),
                FallbackValidationKeyUsed = _isFallbackValidationKeyUsed,
                IsUsable = IsUsable,
            };
            return JsonConvert.SerializeObject(state);
        }

        #endregion
        
        #region 次级私有方法

        private void SetState(bool isUsable, FingerprintStorageState state)
        {
            _isUsable = isUsable;
            State = state;
        }

        /// <summary>
        /// Clears the singleton and the initialized flag so Init can build a new instance; the
        /// static registry and file helpers are kept.
        /// </summary>
        public static void Reset()
        {
            _isInitialized = false;
            s_instance = null;
        }
        
        #endregion
    }
}
