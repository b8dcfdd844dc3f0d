/*
 * Wraps Unity's SystemInfo.deviceUniqueIdentifier as a lazily created singleton fingerprint of
 * type MAC_ID, read once when the instance is built.
 */
using UnityEngine;

namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage
{
    public class MacFingerprintStorage : IFingerprintStorage
    {
        private readonly string _fingerprint = SystemInfo.deviceUniqueIdentifier;
        private readonly FingerprintType _fingerprintType = FingerprintType.MAC_ID;

        private static MacFingerprintStorage _instance;

        public bool IsUsable
        {
            // Reports false whatever the identifier holds, so any caller that checks IsUsable will
            // not use this fingerprint.
            get => false;
        }

        public static MacFingerprintStorage Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new MacFingerprintStorage();

                return _instance;
            }
        }

        public string Fingerprint
        {
            get => _fingerprint;
        }

        public FingerprintType FingerprintType
        {
            get => _fingerprintType;
        }
    }
}
