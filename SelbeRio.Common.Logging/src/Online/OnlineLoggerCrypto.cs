/*
 * Encrypts text with AES, using a key and IV held as Base64 strings, and signs text with
 * HMAC-SHA256 returned as lowercase hex; InternalOnlineLogger encrypts a JSON batch first and then
 * signs the Base64 result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SelbeRio.Common.Logging.Online
{
    public class OnlineLoggerCrypto
    {
        private readonly string key = "WVNyUG1nZ2JuUlpqVU9mZlVQZ0pldXN6cmJvdGNDdVk=";

        private readonly string iv = "SGVtNHZpOGNCdUNGekI3bQ==";
        
        public String DRMEncrypt(String originalString)
        {
            
            // An empty string is rejected as well as null, both with ArgumentNullException.
            if (String.IsNullOrEmpty(originalString))
            {
                throw new ArgumentNullException ("originalString", "The string which needs to be encrypted can not be null.");
            }

            // Key bytes are the ASCII bytes of the decoded text, so their count equals its
            // character count; AES accepts only 16, 24 or 32 key bytes and a 16-byte IV.
            byte[] keyBytes = Encoding.ASCII.GetBytes (Base64Decode(key));
            byte[] ivBytes = Encoding.ASCII.GetBytes (Base64Decode(iv));

            var cryptoProvider = new AesCryptoServiceProvider();
            MemoryStream memoryStream = new MemoryStream ();
            CryptoStream cryptoStream = new CryptoStream(memoryStream,
                cryptoProvider.CreateEncryptor (keyBytes, ivBytes), CryptoStreamMode.Write);
            TextWriter textWriter = new StreamWriter(cryptoStream);
            textWriter.Write (originalString);
            textWriter.Flush();
            // The writer is flushed first so all text reaches the cipher before the padded final
            // block is written.
            cryptoStream.FlushFinalBlock();
            textWriter.Flush();
            // GetBuffer can be longer than the data written, so Length bounds the encoded range.
            return Convert.ToBase64String (memoryStream.GetBuffer(), 0,
                (int)memoryStream.Length);
        }
        
        private string Base64Decode(string base64EncodedData) 
        {
            var encodedDataAsBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
        }
        
        public string SignActivation(string textToSign, string ActivationSecret)
        {
            byte[] signature;
            using(var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(Base64Decode(ActivationSecret))))	
            {
                signature = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(textToSign));
            }

            // Bytes 0x0A,0xFF format as "0A-FF" and become "0aff"; a 32-byte hash yields 64
            // characters.
            return    BitConverter.ToString(signature).Replace("-", string.Empty).ToLower();
        }
    }
}
