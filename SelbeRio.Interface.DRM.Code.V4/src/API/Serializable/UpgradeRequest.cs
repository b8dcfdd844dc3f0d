/*
 * Builds the request that upgrades an existing activation, identified by its numeric ID, for a
 * package and device fingerprint. The fields are set and then signed once in the constructor with
 * the supplied security key.
 */
using SelbeRio.Common.Logging;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SelbeRio.Interface.DRM.Code.V4.API.Serializable
{
    /// <summary>
    /// 升级激活请求
    /// </summary>
    [MustUseEDULogger]
    public class UpgradeRequest : APIRequest
    {
        /// <summary>
        /// 激活 ID
        /// </summary>
        public readonly int ActivationID;
        /// <summary>
        /// 项目包名
        /// </summary>
        public readonly string PackageName;
        /// <summary>
        /// 指纹
        /// </summary>
        public readonly string Fingerprint;
        /// <summary>
        /// 一般为 PC端
        /// </summary>
        public readonly FingerprintType FingerPrintType;

        /// <summary>
        /// As in the activation request, the base class is told the body is encrypted, and the flag
        /// itself is not serialized.
        /// </summary>
        [JsonIgnore]
        internal override bool IsBodyEncrypted => true;

        internal UpgradeRequest(
            int activationID,
            string packageName,
            string fingerprint,
            FingerprintType fingerprintType,
            string securityKey)
        {
            ActivationID = activationID;
            PackageName = packageName;
            Fingerprint = fingerprint;
            FingerPrintType = fingerprintType;

            // Unlike the activation request, the package name comes first, and the ID is signed as
            // its decimal text, so ID 42 enters as "42".
            var data = new List<string>()
            {
                packageName,
                activationID.ToString(),
                fingerprint,
                Enum.GetName(typeof(FingerprintType), fingerprintType)
            };

            Sing(data, securityKey);
        }
    }
}
