/*
 * Base for outgoing API requests that carry a random nonce, a creation timestamp and an
 * HMAC-SHA256 signature. The constructor fixes the nonce and timestamp once. A subclass then calls
 * Sing with its own field values and a secret, which appends the nonce and timestamp, builds the
 * signing string and stores the Base64 result in Signature. IsBodyEncrypted is defined by
 * subclasses and left out of the JSON.
 */
using Newtonsoft.Json;
using SelbeRio.Common.Logging;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SelbeRio.Interface.DRM.Code.V4.API.Serializable
{
    [MustUseEDULogger]
    public abstract class APIRequest
    {
        public string Signature;
        
        public readonly int NONCE;

        public readonly long Timestamp;
        
        [JsonIgnore]
        internal abstract bool IsBodyEncrypted { get; }

        internal APIRequest()
        {
            // The int overload of Range excludes its upper bound, so the nonce lies in
            // 100000..9999998, with six or seven digits.
            NONCE = UnityEngine.Random.Range(100000, 9999999);
            Timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Appends NONCE and then Timestamp to the caller's list, so the list grows by two on every
        /// call. Each element adds its text, a dash and its length. For example, ["ab"] with NONCE
        /// 123456 and Timestamp 1000 gives "ab-2123456-61000-4". A null element throws at
        /// element.Length.
        /// </summary>
        protected internal void Sing(List<string> elements, string secret)
        {
            elements.Add(NONCE.ToString());
            elements.Add(Timestamp.ToString());
            string signatureBefore = "";
            foreach (var element in elements)
            {
                signatureBefore += element + "-" + element.Length;
            }

            Signature = ComputeSha256Hash(secret, signatureBefore);
        }
        
        /// <summary>
        /// Computes an HMAC-SHA256 over the UTF-8 message, keyed with the UTF-8 secret, and returns
        /// it as Base64: 44 characters for the 32-byte digest.
        /// </summary>
        private static string ComputeSha256Hash(string key, string message)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            byte[] messageBytes = Encoding.UTF8.GetBytes(message);
        
            using (var hmac = new HMACSHA256(keyBytes))
            {
                byte[] hashMessage = hmac.ComputeHash(messageBytes);
                return System.Convert.ToBase64String(hashMessage);
            }
        }

    }
}
