/*
 * Runs xUnit tests over the licence path: key activation through Activation.Activate, key
 * standardizing, loading and deleting saved licences, V3-to-V4 conversion by the Windows and
 * Android converters, the JSON status converters and the CodeDRMBackendV4 queries. The constructor
 * calls Support.StartServers, clears the licence, "M" and fingerprint PlayerPrefs keys, writes a
 * primary validation key and initializes WindowsFingerprintStorage, so every test begins with a
 * usable storage. Dispose undoes this and maps the licence host back to LICENCE_PORT. Asynchronous
 * calls finish inside Support.CaptureConsole, with frames run until a callback or event has set a
 * result. Private methods are called by name through Support.Call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ActivationService;
using Newtonsoft.Json;
using SelbeRio.Interface.DRM.Code.V4;
using SelbeRio.Interface.DRM.Code.V4.Activation;
using SelbeRio.Interface.DRM.Code.V4.Activation.Converter;
using SelbeRio.Interface.DRM.Code.V4.API.Serializable;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage;
using UnityEngine;
using Xunit;

public class ActivationTests : FingerprintEnvironment
{
	private const string PACKAGE = "com.test.game";
	/// <summary>
	/// Each test instance gets its own folder name under Documents. Field initializers run before
	/// the base constructor, so SaveFolder is already set when FingerprintEnvironment's constructor
	/// calls the overridden Dispose.
	/// </summary>
	private readonly string SaveFolder = "selberio-test-" + Guid.NewGuid().ToString( "N" );
	private string Documents => Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments ), SaveFolder );
	private string LicenceFile => Path.Combine( Documents, "license.json" );
	private const string LICENCE_KEY = "DRMv4Activation";
	/// <summary>
	/// This is well-formed licence JSON for PACKAGE with fingerprint "fp" and Signature "AAAA".
	/// Load passes the same "fp", so these tests expect it to parse but fail verification.
	/// </summary>
	private const string LICENCE = "{\"LicenseKey\":\"abc-def-ghi\",\"ActivationID\":7,\"Fingerprint\":\"fp\",\"PackageName\":\"com.test.game\",\"AuthType\":\"FingerprintPrimary\",\"NONCE\":1,\"Signature\":\"AAAA\"}";

	/// <summary>
	/// It reports itself usable and primary but leaves Fingerprint null, which Activate is expected
	/// to refuse with INVALID_FINGERPRINT at once.
	/// </summary>
	private class FixedStorage : IFingerprintStorage
	{
		public bool IsUsable => true;
		public string Fingerprint { get; set; }
		public FingerprintType FingerprintType => FingerprintType.FingerprintPrimary;
	}

	public ActivationTests()
	{
		Support.StartServers();
		PlayerPrefs.DeleteKey( LICENCE_KEY );
		PlayerPrefs.DeleteKey( "M" );
		PlayerPrefs.DeleteKey( WindowsJsonConstants.FINGERPRINT );
		// The key is written before Init, so the storage built here is usable.
		WriteKey( PrimaryKey );
		Support.CaptureConsole( () => WindowsFingerprintStorage.Init() );
	}

	public override void Dispose()
	{
		// base.Dispose runs first to remove the keys, registry values and heal folder. The licence
		// host is then mapped back, because two tests redirect it to CLOSED_PORT.
		base.Dispose();
		Support.MapLicenceTo( Support.LICENCE_PORT );
		PlayerPrefs.DeleteKey( LICENCE_KEY );
		PlayerPrefs.DeleteKey( "M" );
		PlayerPrefs.DeleteKey( WindowsJsonConstants.FINGERPRINT );
		if ( Directory.Exists( Documents ) ) Directory.Delete( Documents, true );
	}

	/// <summary>
	/// status stays null until the callback fires. With runFrames false no frames run, so the calls
	/// that pass false pass only if Activate reports synchronously. Every callback asserts that
	/// there is no result and that transmitError is set exactly when the code is NETWORK_ERROR.
	/// </summary>
	private static ActivationStatusCode? Activate( string key, string package, IFingerprintStorage storage, bool runFrames = true )
	{
		ActivationStatusCode? status = null;
		Support.CaptureConsole( () => {
			Activation.Activate( key, package, storage, ( code, result, transmitError ) => {
				Assert.Null( result );
				Assert.Equal( code == ActivationStatusCode.NETWORK_ERROR, transmitError );
				status = code;
			} );
			if ( runFrames ) Support.RunFramesUntil( () => status != null );
		} );
		return status;
	}

	[Fact]
	public void AGoodKeyIsSentAndTheRefusalComesBack()
	{
		// The key is uppercase and uses non-ASCII minus signs. Getting KEY_FAIL_NOT_FOUND back
		// instead of INVALID_KEY therefore depends on StandardizeCode.
		Assert.Equal( ActivationStatusCode.KEY_FAIL_NOT_FOUND, Activate( "ABC−DEF−GHI", PACKAGE, WindowsFingerprintStorage.Instance ) );
	}

	[Fact]
	public void BadInputIsRefusedAtOnceAndAnUnreachableServerIsANetworkError()
	{
		var storage = WindowsFingerprintStorage.Instance;
		// The first four calls are refused without a request: "ab" and the 4-2-3 grouping fail the
		// key check, and the empty package and the null fingerprint each get their own code.
		Assert.Equal( ActivationStatusCode.INVALID_KEY, Activate( "ab", PACKAGE, storage, false ) );
		Assert.Equal( ActivationStatusCode.INVALID_KEY, Activate( "abcd-ef-ghi", PACKAGE, storage, false ) );
		Assert.Equal( ActivationStatusCode.INVALID_PACKAGE, Activate( "abc-def-ghi", "", storage, false ) );
		Assert.Equal( ActivationStatusCode.INVALID_FINGERPRINT, Activate( "abc-def-ghi", PACKAGE, new FixedStorage(), false ) );
		// Redirecting the licence host to a closed port turns the same valid request into
		// NETWORK_ERROR, which needs frames to arrive.
		Support.MapLicenceTo( Support.CLOSED_PORT );
		Assert.Equal( ActivationStatusCode.NETWORK_ERROR, Activate( "abc-def-ghi", PACKAGE, storage ) );
	}

	[Fact]
	public void KeysAreStandardizedToThreeGroupsOfThree()
	{
		var client = ActivationClient.GetInstance();
		// The input is trimmed and lowercased, and the − and ﹣ dash forms become '-'. Nine bare
		// letters are split 3-3-3. Other groupings keep their shape, as "abcd-ef-gh" shows, and
		// CheckCode then rejects them.
		Assert.Equal( "abc-def-ghi", Support.Call( client, "StandardizeCode", " ABC−DEF﹣GHI " ) );
		Assert.Equal( "abc-def-ghi", Support.Call( client, "StandardizeCode", "abcdefghi" ) );
		Assert.Equal( "abcd-ef-gh", Support.Call( client, "StandardizeCode", "abcd-ef-gh" ) );
		Assert.Equal( true, Support.Call( client, "CheckCode", "abc-def-ghi" ) );
		Assert.Equal( false, Support.Call( client, "CheckCode", "abcd-ef-gh" ) );
	}

	/// <summary>
	/// The out status goes through a local, because a lambda cannot capture an out parameter.
	/// </summary>
	private ActivationResult Load( out ActivationLoadStatus? status )
	{
		ActivationLoadStatus? loaded = null;
		ActivationResult result = null;
		Support.CaptureConsole( () => result = ActivationResult.Load( SaveFolder, PACKAGE, "fp", out loaded ) );
		status = loaded;
		return result;
	}

	/// <summary>
	/// A null argument leaves that copy absent. The file goes to license.json in the save folder,
	/// and the prefs copy goes under DRMv4Activation.
	/// </summary>
	private void Save( string file, string prefs )
	{
		Directory.CreateDirectory( Documents );
		if ( file != null ) File.WriteAllText( LicenceFile, file );
		if ( prefs != null ) PlayerPrefs.SetString( LICENCE_KEY, prefs );
	}

	[Fact]
	public void ASavedLicenceThatDoesNotVerifyIsNotLoadedAndDeleteRemovesBothCopies()
	{
		// With neither copy present, Load gives null and NO_LICENSE_FOUND. With both present, the
		// disk copy's failed verification is the status reported.
		Assert.Null( Load( out var status ) );
		Assert.Equal( ActivationLoadStatus.NO_LICENSE_FOUND, status );

		Save( LICENCE, LICENCE );
		Assert.Null( Load( out status ) );
		Assert.Equal( ActivationLoadStatus.VALIDATION_FAILED_DISK, status );

		// Delete is given SaveFolder, and the asserts require it to remove both the file and the
		// PlayerPrefs entry.
		Support.CaptureConsole( () => ActivationResult.Delete( "test", SaveFolder ) );
		Assert.False( File.Exists( LicenceFile ) );
		Assert.False( PlayerPrefs.HasKey( LICENCE_KEY ) );
	}

	/// <summary>
	/// If both copies fail to parse, the disk error is reported. With no file, the prefs copy is
	/// read and gives its own validation or parse status. A file with no prefs copy gives
	/// PREFS_INIT_INVALID.
	/// </summary>
	[Theory]
	[InlineData( "{\"AuthType\":\"NOPE\"}", "{\"AuthType\":\"NOPE\"}", ActivationLoadStatus.PARSE_FAILED_DISK )]
	[InlineData( null, LICENCE, ActivationLoadStatus.VALIDATION_FAILED_PREFS )]
	[InlineData( null, "{\"AuthType\":\"NOPE\"}", ActivationLoadStatus.PARSE_FAILED_PREFS )]
	[InlineData( LICENCE, null, ActivationLoadStatus.PREFS_INIT_INVALID )]
	public void EachBrokenCopyGetsItsLoadStatus( string file, string prefs, ActivationLoadStatus expected )
	{
		Save( file, prefs );
		Assert.Null( Load( out var status ) );
		Assert.Equal( expected, status );
	}

	/// <summary>
	/// Writes data in the old format: the UTF-8 JSON is DES-encrypted with the same eight ASCII
	/// bytes as key and IV, Base64-encoded and saved as resource/c.dll under the save folder.
	/// </summary>
	private void WriteV3( string json )
	{
		using ( var des = new DESCryptoServiceProvider() ) {
			var key = Encoding.ASCII.GetBytes( "d5e3talj" );
			var plain = Encoding.UTF8.GetBytes( json );
			string old = System.Convert.ToBase64String( des.CreateEncryptor( key, key ).TransformFinalBlock( plain, 0, plain.Length ) );
			Directory.CreateDirectory( Path.Combine( Documents, "resource" ) );
			File.WriteAllText( Path.Combine( Documents, "resource", "c.dll" ), old );
		}
	}

	/// <summary>
	/// ConvertToV4 returns whether a conversion started. Frames run only in that case, so code
	/// stays null when nothing started. The handler asserts that success is false, so every upgrade
	/// in these tests must end in an error code.
	/// </summary>
	private static ConverterErrorCode? Upgrade( ActivationConverter converter, IFingerprintStorage storage, out bool started )
	{
		ConverterErrorCode? code = null;
		bool result = false;
		converter.UpdateComplete += ( success, error ) => { Assert.False( success ); code = error; };
		Support.CaptureConsole( () => {
			result = converter.ConvertToV4( PACKAGE, storage );
			if ( result ) Support.RunFramesUntil( () => code != null );
		} );
		started = result;
		return code;
	}

	[Fact]
	public void AV3ActivationIsSentForUpgradeAndTheRefusalNamesItsCode()
	{
		WriteV3( "{\"License\":\"x\",\"UserId\":42}" );
		// With UserId 42 the upgrade is sent and refused with INVALID_KEY_ID, and SERVER_TOKEN_KEY
		// holds SERVER_TOKEN_OLD afterwards.
		Assert.Equal( ConverterErrorCode.INVALID_KEY_ID, Upgrade( new WindowsActivationV3Converter( SaveFolder ), WindowsFingerprintStorage.Instance, out bool started ) );
		Assert.True( started );
		Assert.Equal( WindowsJsonConstants.SERVER_TOKEN_OLD, PlayerPrefs.GetString( WindowsJsonConstants.SERVER_TOKEN_KEY ) );

		// With an installation fingerprint already stored and the licence host closed, the upgrade
		// ends in NETWORK and SERVER_TOKEN_KEY is left at SERVER_TOKEN.
		PlayerPrefs.SetString( WindowsJsonConstants.FINGERPRINT, "old" );
		Support.MapLicenceTo( Support.CLOSED_PORT );
		Assert.Equal( ConverterErrorCode.NETWORK, Upgrade( new WindowsActivationV3Converter( SaveFolder ), WindowsFingerprintStorage.Instance, out started ) );
		Assert.Equal( WindowsJsonConstants.SERVER_TOKEN, PlayerPrefs.GetString( WindowsJsonConstants.SERVER_TOKEN_KEY ) );
	}

	[Fact]
	public void WithoutUsableV3DataNoConversionStarts()
	{
		// No c.dll exists yet, so nothing starts and no code is reported. A UserId of 0 starts
		// nothing either. For Android, V3 JSON without a Key starts nothing while "M" holds text
		// that is not Base64.
		Assert.Null( Upgrade( new WindowsActivationV3Converter( SaveFolder ), WindowsFingerprintStorage.Instance, out bool started ) );
		Assert.False( started );
		WriteV3( "{\"License\":\"x\",\"UserId\":0}" );
		Upgrade( new WindowsActivationV3Converter( SaveFolder ), WindowsFingerprintStorage.Instance, out started );
		Assert.False( started );
		PlayerPrefs.SetString( "M", "not base64" );
		WriteV3( "{\"Other\":1}" );
		Upgrade( new AndroidActivationConverter( SaveFolder ), WindowsFingerprintStorage.Instance, out started );
		Assert.False( started );
	}

	[Fact]
	public void AnAndroidV3KeyIsActivatedAndTheStatusMapped()
	{
		WriteV3( "{\"License\":\"x\",\"Key\":\"abc-def-ghi\"}" );
		// The Android converter is given V3 JSON carrying a Key, and its refusal comes back as
		// INVALID_KEY_ID.
		Assert.Equal( ConverterErrorCode.INVALID_KEY_ID, Upgrade( new AndroidActivationConverter( SaveFolder ), WindowsFingerprintStorage.Instance, out bool started ) );
		Assert.True( started );
	}

	[Fact]
	public void ServerMessagesMapToTheirCodes()
	{
		var windows = new WindowsActivationV3Converter( SaveFolder );
		// Only a message with the UPGRADE: prefix and a known name maps to its code. The bare name
		// and an unknown name both give UNKNOWN.
		Assert.Equal( ConverterErrorCode.INVALID_KEY_ID, Support.Call( windows, "FindServerErrorCode", "UPGRADE:INVALID_KEY_ID" ) );
		Assert.Equal( ConverterErrorCode.UNKNOWN, Support.Call( windows, "FindServerErrorCode", "INVALID_KEY_ID" ) );
		Assert.Equal( ConverterErrorCode.UNKNOWN, Support.Call( windows, "FindServerErrorCode", "UPGRADE:NOPE" ) );

		var android = new AndroidActivationConverter( SaveFolder );
		// Activation codes map to converter codes. A code with no mapping, such as SQL_ERROR_1,
		// gives UNKNOWN.
		Assert.Equal( ConverterErrorCode.VERIFY_FAIL, Support.Call( android, "UpgradeResultConvert", ActivationStatusCode.PARSE_FAIL ) );
		Assert.Equal( ConverterErrorCode.ALREADY_UPGRADED_TO_DIFFERENT_FINGERPRINT, Support.Call( android, "UpgradeResultConvert", ActivationStatusCode.KEY_FAIL_OTHER_DEVICE ) );
		Assert.Equal( ConverterErrorCode.NETWORK, Support.Call( android, "UpgradeResultConvert", ActivationStatusCode.NETWORK_ERROR ) );
		Assert.Equal( ConverterErrorCode.UNKNOWN, Support.Call( android, "UpgradeResultConvert", ActivationStatusCode.SQL_ERROR_1 ) );

		// ConvertErrorEnum is called on the type, so it is static. A text that names no
		// ActivationStatusCode gives UNKNOWN_ERROR.
		Assert.Equal( ActivationStatusCode.KEY_FAIL_OTHER_DEVICE, Support.Call( typeof( Activation ), "ConvertErrorEnum", "KEY_FAIL_OTHER_DEVICE" ) );
		Assert.Equal( ActivationStatusCode.UNKNOWN_ERROR, Support.Call( typeof( Activation ), "ConvertErrorEnum", "Network Fail" ) );
	}

	[Fact]
	public void TheJsonConvertersRefuseUnknownNames()
	{
		// APIStatus and FingerprintType are read and written as names, and an unknown name throws
		// JsonSerializationException instead of falling back to a default value.
		Assert.Equal( APIStatus.OK, JsonConvert.DeserializeObject<APIResponse<bool?>>( "{\"Status\":\"OK\",\"Data\":false}" ).Status );
		Assert.Equal( "\"ERROR\"", JsonConvert.SerializeObject( APIStatus.ERROR ) );
		Assert.Throws<JsonSerializationException>( () => JsonConvert.DeserializeObject<APIResponse<bool?>>( "{\"Status\":\"NOPE\"}" ) );
		Assert.Equal( FingerprintType.FingerprintFallback, JsonConvert.DeserializeObject<FingerprintType>( "\"FingerprintFallback\"" ) );
		Assert.Throws<JsonSerializationException>( () => JsonConvert.DeserializeObject<FingerprintType>( "\"NOPE\"" ) );
	}

	private static Tuple<bool?, bool?> Query( CodeDRMBackendV4 backend, object param )
	{
		bool? supported = null, purchased = null;
		// Both handlers are attached before Initialize and the queries, so a value dispatched
		// during those calls is still caught. Frames then run until both values are set.
		backend.SupportDispatched += value => supported = value;
		backend.PurchasedDispatched += value => purchased = value;
		Support.CaptureConsole( () => {
			backend.Initialize( param );
			backend.QuerySupport();
			backend.QueryPurchaseStatus();
			Support.RunFramesUntil( () => supported != null && purchased != null );
		} );
		return Tuple.Create( supported, purchased );
	}

	[Fact]
	public void TheBackendIsSupportedButNotPurchased()
	{
		// A valid DRMV4Param makes the backend supported. With no saved licence the purchase
		// status is false.
		Assert.Equal( Tuple.Create<bool?, bool?>( true, false ), Query( new CodeDRMBackendV4(), new DRMV4Param( SaveFolder, PACKAGE ) ) );
	}

	[Fact]
	public void WithoutItsParamTheBackendIsNotSupported()
	{
		// A null param, or one of another type, leaves the backend unsupported. DRMV4Param rejects
		// a blank folder or an empty package with ArgumentException.
		Assert.Equal( Tuple.Create<bool?, bool?>( false, false ), Query( new CodeDRMBackendV4(), null ) );
		Assert.Equal( Tuple.Create<bool?, bool?>( false, false ), Query( new CodeDRMBackendV4(), "param" ) );
		Assert.Throws<ArgumentException>( () => new DRMV4Param( " ", PACKAGE ) );
		Assert.Throws<ArgumentException>( () => new DRMV4Param( SaveFolder, "" ) );
	}

	[Fact]
	public void ARefusedV3UpgradeShowsItsErrorDialog()
	{
		WriteV3( "{\"License\":\"x\",\"UserId\":42}" );
		// With refused V3 data present, Initialize leads to the upgrade. Shown must then hold
		// exactly one dialog text, which names the server's INVALID_KEY_ID.
		using ( var dialogs = new Support.Dialogs( DialogResult.OK ) ) {
			Assert.Equal( Tuple.Create<bool?, bool?>( true, false ), Query( new CodeDRMBackendV4(), new DRMV4Param( SaveFolder, PACKAGE ) ) );
			Assert.Equal( new[] { "Error: Upgrade fingerprint installation failed, error:INVALID_KEY_ID" }, dialogs.Shown );
		}
	}
}
