#if !EDU_NODRM

using System;
using ActivationService;
using App.Strings;
using SelbeRio.Common.Logging;
using SelbeRio.Interface.DRM.Code.V4.API.Serializable;
using SelbeRio.Interface.DRM.Code.V4.Activation;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage;
using SelbeRio.Interface.DRM.Common;
using SelbeRio.Visual.Native.Helpers;

namespace SelbeRio.Interface.DRM.Code.V4
{
	[ MustUseEDULogger ]
	public class CodeDRMBackendV4 : DRMBackend
	{
		// BACKEND MEMBERS

		public override bool ShouldBeUsed { get { return true; } }

		private bool IsSupportQueried = false;
		private string PackageName = null;
		private string SaveFolder = null;

		// error flag that triggers full-fail
		private bool InitFailed = false;

		// V4 MEMBERS

		public IFingerprintStorage FingerprintStorage { get; private set; }

		public override void Initialize( object param = null )
		{
			if ( param == null || !(param is DRMV4Param) ) {
				InitFailed = true;
				EDULogger.LogError( StringTable.GetString0(), StringTable.GetString1() );
				return;
			}

			var doublecheckparam = ((DRMV4Param)param);
			PackageName = doublecheckparam.PackageName;
			SaveFolder = doublecheckparam.SaveFolder;

			EDULogger.Log( "initializing fingerprint storage", StringTable.GetString1() );
			if ( !WindowsFingerprintStorage.IsInitialized ) {
				WindowsFingerprintStorage.Init();
				EDULogger.LogWarning( "fingerprint storage failed to positively init somewhere else, trying once again!", StringTable.GetString1() );
			}
			FingerprintStorage = WindowsFingerprintStorage.Instance;
		}

		public override void QuerySupport()
		{
			EDULogger.Log( "supported", StringTable.GetString1() );
			IsSupportQueried = true;
			Supported = !InitFailed;
			DispatchIfSupportQueried();
		}

		public override void QueryPurchaseStatus()
		{
			base.QueryPurchaseStatus();

			if ( !InitFailed ) {
				var activation = ActivationResult.Load( SaveFolder, PackageName, FingerprintStorage.Fingerprint, out var loadstatus );

				var verifyparam = new ActivationVerifyParam( PackageName, FingerprintStorage.Fingerprint );
				if ( activation != null && activation.Verify( verifyparam ) ) {
					Purchased = true;

					EDULogger.Log( "purchased with verified activation. Checking with server if it got revoked without having to start reactivation.", StringTable.GetString1() );
					ActivationClient.GetInstance().CheckKeyStatus( activation.ActivationID, new ActivationClient.ResponseCallback<bool?>( OnReactivationComplete ) );
				} else if ( activation != null ) {
					// a verified activation existed, but got vefiried as somehow not valid.
					EDULogger.LogError( "an activation existed but somehow verification failed", StringTable.GetString1() );
					goToConvertActivationV3();
				} else {
					switch ( loadstatus ) {
					case ActivationLoadStatus.NO_LICENSE_FOUND:
						EDULogger.Log( "no activation found, going to convert", StringTable.GetString1() );
						goToConvertActivationV3();
						return;

					case ActivationLoadStatus.VALIDATION_FAILED_DISK:
						EDULogger.LogError( "DRM v4 disk activation failed to verify", StringTable.GetString1() );
						break;

					case ActivationLoadStatus.PARSE_FAILED_DISK:
						EDULogger.LogError( "DRM v4 disk activation failed to parse ", StringTable.GetString1() );
						break;

					case ActivationLoadStatus.VALIDATION_FAILED_PREFS:
						EDULogger.LogError( "DRM v4 prefs activation failed to verify", StringTable.GetString1() );
						break;

					case ActivationLoadStatus.PARSE_FAILED_PREFS:
						EDULogger.LogError( "DRM v4 prefs activation failed to parse", StringTable.GetString1() );
						break;

					case ActivationLoadStatus.PREFS_INIT_INVALID:
						EDULogger.LogError( "DRM v4 prefs activation failed to initialize", StringTable.GetString1() );
						break;

					case ActivationLoadStatus.PREFS_NULL_BUT_VALID:
						EDULogger.LogError( "DRM v4 prefs activation does not exist but didn't throw (?)", StringTable.GetString1() );
						break;

					case ActivationLoadStatus.SUCCESS_DISK:
					case ActivationLoadStatus.SUCCESS_PREFS:
						// this should've been captured by the activation.verify
						EDULogger.LogError( "DRM v4 activation was loaded but somehow not verified earlier", StringTable.GetString1() );
						break;

					default:
						EDULogger.LogError( "DRM v4 activation was not loaded but also somehow not null for some reason", StringTable.GetString1() );
						break;
					}

					Purchased = false;
					DispatchPurchased();
				}
			} else {
				Purchased = false;
				DispatchPurchased();

				EDULogger.LogError( StringTable.GetString0(), StringTable.GetString1(), StringTable.GetString16() );
			}
		}

		private void goToConvertActivationV3() {
			EDULogger.Log( StringTable.GetString17(), StringTable.GetString1() );

			var converter = new Activation.Converter.WindowsActivationV3Converter( SaveFolder );
			converter.UpdateComplete += OnV3ConvertFinished;
			if ( !converter.ConvertToV4( PackageName, FingerprintStorage ) ) {
				EDULogger.LogError( "failed to go to v3convert, ( not started )", StringTable.GetString1() );
				Purchased = false;
				DispatchPurchased();
			}
		}

		private void OnV3ConvertFinished( bool success, Activation.ConverterErrorCode error )
		{
			if ( success && error == Activation.ConverterErrorCode.SUCCESS ) {
				Purchased = true;
				DispatchPurchased();
				return;
			}

			var failDialogMessagesErrorCodes = new System.Collections.Generic.List<Activation.ConverterErrorCode>();
			failDialogMessagesErrorCodes.Add(Activation.ConverterErrorCode.INVALID_FINGERPRINT);
			failDialogMessagesErrorCodes.Add(Activation.ConverterErrorCode.INVALID_KEY_ID);
			failDialogMessagesErrorCodes.Add(Activation.ConverterErrorCode.INVALID_UPGRADED_AUTH_TYPE);
			failDialogMessagesErrorCodes.Add(Activation.ConverterErrorCode.UNKNOWN);
			failDialogMessagesErrorCodes.Add(Activation.ConverterErrorCode.VERIFY_FAIL);
			failDialogMessagesErrorCodes.Add(Activation.ConverterErrorCode.UPGRADE_REQUEST_SIGNATURE_MISMATCH);
			failDialogMessagesErrorCodes.Add(Activation.ConverterErrorCode.UPGRADE_REQUEST_PACKAGE_NAME_MISMATCH);

			if ( failDialogMessagesErrorCodes.Contains(error) ) {
				NativeHelper.Instance.ShowErrorDialog( "Upgrade fingerprint installation failed, error:" + Enum.GetName( typeof( Activation.ConverterErrorCode ), error ), "Error" );
				Purchased = false;
				DispatchPurchased();
				return;
			}

			switch ( error ) {
			case Activation.ConverterErrorCode.UNKNOWN_INSERT_FAIL:
				NativeHelper.Instance.ShowErrorDialog( "Upgrade fingerprint installation failed. Error: unknown insert error", "Error" );
				break;
			case Activation.ConverterErrorCode.ALREADY_UPGRADED_TO_DIFFERENT_FINGERPRINT:
				NativeHelper.Instance.ShowErrorDialog( "License DRM setting upgrade failed. Error: already upgraded to a different fingerprint", "Error" );
				break;
			case Activation.ConverterErrorCode.NETWORK:
				NativeHelper.Instance.ShowErrorDialog( "License DRM setting upgrade failed. Error: network error. Please make sure you have internet connection and try again.", "Error" );
				break;
			case Activation.ConverterErrorCode.OLD_ACTIVATION_NOT_FOUND:
				NativeHelper.Instance.ShowErrorDialog( "License DRM setting upgrade failed. Error: old activation not found.", "Error" );
				break;
			}
			Purchased = false;
			DispatchPurchased();
		}

		private void OnReactivationComplete( APIResponse<bool?> response, bool wasRebindRequired )
		{
			if ( response.Status == APIStatus.OK && response.Data != null && response.Data == false ) {
				ActivationResult.Delete( "Reactivation requested by license backend", SaveFolder );
				Purchased = false;
			}
			DispatchPurchased();
		}

		private void DispatchIfSupportQueried()
		{
			if ( IsSupportQueried ) {
				DispatchSupport();
			}
		}

		public override void CleanUp()
		{
		}
	}
}
#endif // #if !EDU_NODRM
