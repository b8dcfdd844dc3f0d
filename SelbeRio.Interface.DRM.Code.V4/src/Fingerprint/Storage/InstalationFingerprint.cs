/*
 * Keeps one installation-wide fingerprint string, created lazily by Instance. The constructor
 * first looks for it in PlayerPrefs, then in a file under the persistent data path. Only if both
 * give null or whitespace does it make a new GUID. Whatever value it ends with is written back to
 * both stores, so a value found in one place is copied into the other. IsUsable always reports
 * true.
 */
using System;
using System.IO;
using UnityEngine;
using App.Strings;
using SelbeRio.Common.Logging;

namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage
{
    [MustUseEDULogger]
    public class InstalationFingerprint : IFingerprintStorage
    {
        public static InstalationFingerprint Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new InstalationFingerprint();

                return _instance;
            }
        }
        private static InstalationFingerprint _instance;

        private const string INSTALLATION_FINGERPRINT_KEY = "fingerprint";

        private string _fingerprint;
        private readonly FingerprintType _fingerprintType;

        // returns false when storing fingerprint failed
        bool SetFingerprint()
        {
            // The PlayerPrefs write runs outside the try, so only a failing file write produces
            // the false result.
            PlayerPrefs.SetString(INSTALLATION_FINGERPRINT_KEY, Fingerprint);
            PlayerPrefs.Save();

            try
            {
                File.WriteAllText(Application.persistentDataPath + StringTable.GetString96(), Fingerprint);
            }
            catch
            {
                return false;
            }

            return true;
        }

        string ReadFallbackFingerprint()
        {
            // This also assigns the property, so the constructor's first read sets Fingerprint
            // even when PlayerPrefs has no key and returns null.
            return Fingerprint = PlayerPrefs.GetString(INSTALLATION_FINGERPRINT_KEY, null);
        }

        string ReadFileFingerprint()
        {
            try
            {
                return File.ReadAllText(Application.persistentDataPath + StringTable.GetString96());
            }
            catch
            {
                return null;
            }
        }

        public bool IsUsable
        {
            get => true; // if we failed to generate a GUID something else is seriously wrong :)
        }

        public string Fingerprint
        {
            get => _fingerprint;
            private set => _fingerprint = value;
        }

        public FingerprintType FingerprintType
        {
            get => _fingerprintType;
        }

        private InstalationFingerprint()
        {
            Fingerprint = ReadFallbackFingerprint();

            // IsNullOrWhiteSpace already covers null, and an empty or blank stored value counts as
            // missing, so the next source is tried.
            if (Fingerprint == null || string.IsNullOrWhiteSpace(Fingerprint))
            {
                Fingerprint = ReadFileFingerprint();
            }

            if (Fingerprint == null || string.IsNullOrWhiteSpace(Fingerprint))
            {
                EDULogger.LogWarning("Unable to locate previous installation fingerprint, trying to generate another!");
                Fingerprint = Guid.NewGuid().ToString();
            }

            SetFingerprint();
            EDULogger.Log("Fingerprint: " + Fingerprint);
        }
    }
}
