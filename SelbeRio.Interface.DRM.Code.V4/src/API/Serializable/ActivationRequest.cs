/*
 * Builds the activation request for a subscription key, package name and device fingerprint. It
 * keeps these values in public read-only fields and signs them with the caller's security key
 * during construction.
 */
using SelbeRio.Common.Logging;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SelbeRio.Interface.DRM.Code.V4.API.Serializable
{
    /// <summary>
    /// 激活请求
    /// </summary>
    [MustUseEDULogger]
    public class ActivationRequest : APIRequest
    {
        /// <summary>
        /// 订阅ID
        /// </summary>
        public readonly string Key;
        /// <summary>
        /// 项目包名
        /// </summary>
        public readonly string PackageName;
        /// <summary>
        /// 指纹
        /// </summary>
        public readonly string Fingerprint;
        /// <summary>
        /// 一般为PC
        /// </summary>
        public readonly FingerprintType AuthType;

        /// <summary>
        /// Tells the base request that the body is encrypted, and JsonIgnore keeps this flag out of
        /// the serialized fields.
        /// </summary>
        [JsonIgnore]
        internal override bool IsBodyEncrypted => true;

        internal ActivationRequest(string invoice, string packageName, string fingerprint, FingerprintType authType, string securityKey)
        {
            Key = invoice;
            this.PackageName = packageName;
            this.Fingerprint = fingerprint;
            this.AuthType = authType;

            // The signature input is ordered key, package name, fingerprint, then the fingerprint
            // type's name, and reordering it changes what Sing receives.
            var data = new List<string>()
            {
                invoice,
                packageName,
                fingerprint,
                Enum.GetName(typeof(FingerprintType), authType)
            };

            Sing(data, securityKey);
        }
    }
}
