#if !EDU_NODRM

using App.Strings;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;

namespace SelbeRio.Interface.DRM.Code.V4
{
	public abstract class SingedResponseData
	{
		public string Signature;

		public abstract bool Verify( object param );

		private string PublicKeyCertificate
		{
			get { return StringTable.GetString31(); }
		}

		protected bool VerifySignature( params String[] fields )
		{
			if ( fields == null || fields.Length == 0 || String.IsNullOrEmpty( Signature ) ) {
				return false;
			}
			string concatenatedFields = String.Join( ";", fields );
			byte[] concatenatedBA = System.Text.Encoding.UTF8.GetBytes( concatenatedFields );
			byte[] signaturesBA;

			try {
				signaturesBA = Convert.FromBase64String( Signature );
			} catch ( Exception e ) {
				e.ToString();
				return false;
			}

			byte[] publicKeyBA = null;
			try {
				publicKeyBA = Convert.FromBase64String( PublicKeyCertificate );
			} catch ( Exception e ) {
				e.ToString();
				return false;
			}

			X509Certificate publicKey;

			try {
				// Initialize RSA public key
				publicKey = new X509CertificateParser().ReadCertificate( publicKeyBA );
			} catch ( Exception e ) {
				e.ToString();
				return false;
			}

			// Initialize hash for verification:
			ISigner verifier = SignerUtilities.GetSigner( "SHA-256withRSA" );
			// Initialize the verifier with the RSA public key
			verifier.Init( false, publicKey.GetPublicKey() );

			// Update the verifier with the data that was signed:
			verifier.BlockUpdate( concatenatedBA, 0, concatenatedBA.Length );

			return verifier.VerifySignature( signaturesBA );
		}
	}
}
#endif // #if !EDU_NODRM
