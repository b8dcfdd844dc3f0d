/*
 * Tests WindowsFingerprintStorage and WindowsDRMHealthCheck against real files, registry values
 * and PlayerPrefs. FingerprintEnvironment deletes both validation key files, the Fingerprint value
 * under the HKLM and HKCU storage paths, the server token key and the DRM heal folder, then resets
 * the storage. Its constructor runs that cleanup too, so each test starts without a key and ends
 * without leftovers. Tests write keys with WriteKey, initialize the storage through Start or the
 * health check, and check what it derived, kept or restored. The heal tests copy the test output's
 * DLLs and DRMHeal.exe to where the storage and health check run them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelbeRio.Interface.DRM.Code.V4.Activation.Converter;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage;
using Xunit;

/// <summary>Sets up the validation keys, registry and PlayerPrefs that the storage reads, and removes them.</summary>
public class FingerprintEnvironment : IDisposable
{
	/// <summary>
	/// This is a rooted path with no drive letter, so on Windows it resolves to ProgramData on the
	/// current drive.
	/// </summary>
	public static readonly string PrimaryKey = "/ProgramData/vendorapp/validation.key";
	/// <summary>
	/// persistentDataPath is the stub's, so UNITY_PERSISTENT_DATA_PATH moves this key.
	/// </summary>
	public static readonly string FallbackKey = Path.Combine( UnityEngine.Application.persistentDataPath, "validation.key" );
	public static readonly string HealFolder = Path.Combine( Environment.CurrentDirectory, "DRM" );

	public FingerprintEnvironment()
	{
		// Cleaning up before each test as well means leftovers from an interrupted earlier run
		// cannot decide the result.
		Dispose();
	}

	public static byte[] WriteKey( string path )
	{
		// This makes 32 bytes from two random 16-byte GUIDs, the length the heal tests expect a
		// restored key to have. The bytes are returned so a test can compare them with the
		// fallback copy.
		var key = Guid.NewGuid().ToByteArray().Concat( Guid.NewGuid().ToByteArray() ).ToArray();
		Directory.CreateDirectory( Path.GetDirectoryName( path ) );
		File.WriteAllBytes( path, key );
		return key;
	}

	public static string RegistryValue( RegistryKey root, string path )
	{
		// This gives null when the key is missing or the value is not a string.
		using ( var key = root.OpenSubKey( path ) )
			return key?.GetValue( "Fingerprint" ) as string;
	}

	public static void DeleteRegistryValue( RegistryKey root, string path )
	{
		// The key is opened writable. A missing key or value is passed over, since DeleteValue is
		// told not to throw.
		using ( var key = root.OpenSubKey( path, true ) )
			key?.DeleteValue( "Fingerprint", false );
	}

	/// <summary>The heal stand-in where the health check looks for it.</summary>
	public static void InstallHeal()
	{
		Directory.CreateDirectory( HealFolder );
		// Copies every DLL and DRMHeal.exe from the test output folder, overwriting earlier
		// copies.
		foreach ( var file in Directory.GetFiles( AppDomain.CurrentDomain.BaseDirectory ).Where( f => f.EndsWith( ".dll" ) || f.EndsWith( "DRMHeal.exe" ) ) )
			File.Copy( file, Path.Combine( HealFolder, Path.GetFileName( file ) ), true );
	}

	public virtual void Dispose()
	{
		File.Delete( PrimaryKey );
		File.Delete( FallbackKey );
		DeleteRegistryValue( Registry.LocalMachine, WindowsFingerprintStorage.RegistryPath );
		DeleteRegistryValue( Registry.CurrentUser, WindowsFingerprintStorage.FallbackRegistryPath );
		UnityEngine.PlayerPrefs.DeleteKey( WindowsJsonConstants.SERVER_TOKEN_KEY );
		if ( Directory.Exists( HealFolder ) ) Directory.Delete( HealFolder, true );
		// Reset comes last, so the next Init builds the storage again from what is then on disk
		// and in the registry.
		WindowsFingerprintStorage.Reset();
	}
}

public class FingerprintTests : FingerprintEnvironment
{
	private static WindowsFingerprintStorage Start( FingerprintType? type = null )
	{
		// Instance is static, so without Reset it would keep the storage from an earlier Init. A
		// null type leaves the choice to Init, which follows SERVER_TOKEN_KEY.
		WindowsFingerprintStorage.Reset();
		Support.CaptureConsole( () => WindowsFingerprintStorage.Init( type ) );
		return WindowsFingerprintStorage.Instance;
	}

	[Fact]
	public void AFingerprintIsMadeOnceKeptEncryptedAndRestoredFromTheFallback()
	{
		var key = WriteKey( PrimaryKey );
		var storage = Start();
		Assert.True( storage.IsUsable );
		Assert.Equal( FingerprintStorageState.HEALTHY, storage.State );
		Assert.Equal( FingerprintType.FingerprintPrimary, storage.FingerprintType );
		string fingerprint = storage.Fingerprint;
		Guid.Parse( fingerprint );
		// Init copies the primary key to the fallback path byte for byte.
		Assert.Equal( key, File.ReadAllBytes( FallbackKey ) );
		string stored = RegistryValue( Registry.LocalMachine, WindowsFingerprintStorage.RegistryPath );
		// The registry holds the fingerprint in a form that does not contain it as plain text, and
		// the HKCU fallback holds the same string as HKLM.
		Assert.DoesNotContain( fingerprint, stored );
		Assert.Equal( stored, RegistryValue( Registry.CurrentUser, WindowsFingerprintStorage.FallbackRegistryPath ) );

		// A second Start reads the stored value instead of making a new fingerprint.
		Assert.Equal( fingerprint, Start().Fingerprint );

		// With the HKLM value gone, the fingerprint comes back from the HKCU fallback and HKLM is
		// written again. The state JSON records that the fallback fingerprint was used but not the
		// fallback key.
		DeleteRegistryValue( Registry.LocalMachine, WindowsFingerprintStorage.RegistryPath );
		storage = Start();
		Assert.Equal( fingerprint, storage.Fingerprint );
		Assert.NotNull( RegistryValue( Registry.LocalMachine, WindowsFingerprintStorage.RegistryPath ) );
		var state = JObject.Parse( storage.GetStateDescription() );
		Assert.True( (bool)state["IsUsable"] );
		Assert.True( (bool)state["FallbackFingerprintUsed"] );
		Assert.False( (bool)state["FallbackValidationKeyUsed"] );
	}

	[Fact]
	public void TheValidationKeyDecidesWhetherTheStorageIsUsable()
	{
		// Without any key the storage is unusable with FAILED_TO_READ_VALIDATION_KEY. A key only
		// at the fallback path is enough, and the state JSON records its use.
		var storage = Start();
		Assert.False( storage.IsUsable );
		Assert.Equal( FingerprintStorageState.FAILED_TO_READ_VALIDATION_KEY, storage.State );

		WriteKey( FallbackKey );
		storage = Start();
		Assert.True( storage.IsUsable );
		Assert.True( (bool)JObject.Parse( storage.GetStateDescription() )["FallbackValidationKeyUsed"] );

		File.WriteAllBytes( FallbackKey, new byte[32] );
		Assert.False( Start().IsUsable );
	}

	[Fact]
	public void TheStorageTypeFollowsTheV3ConversionMark()
	{
		WriteKey( PrimaryKey );
		// SERVER_TOKEN gives FingerprintFallback, SERVER_TOKEN_OLD gives FingerprintPrimary, and
		// asking Init for MAC_ID throws.
		UnityEngine.PlayerPrefs.SetString( WindowsJsonConstants.SERVER_TOKEN_KEY, WindowsJsonConstants.SERVER_TOKEN );
		Assert.Equal( FingerprintType.FingerprintFallback, Start().FingerprintType );
		UnityEngine.PlayerPrefs.SetString( WindowsJsonConstants.SERVER_TOKEN_KEY, WindowsJsonConstants.SERVER_TOKEN_OLD );
		Assert.Equal( FingerprintType.FingerprintPrimary, Start().FingerprintType );
		WindowsFingerprintStorage.Reset();
		Assert.ThrowsAny<Exception>( () => WindowsFingerprintStorage.Init( FingerprintType.MAC_ID ) );
	}

	[Fact]
	public void TheInstallationFingerprintIsKeptAcrossStarts()
	{
		string file = UnityEngine.Application.persistentDataPath + "/installation.fingerprint";
		UnityEngine.PlayerPrefs.DeleteKey( WindowsJsonConstants.FINGERPRINT );
		File.Delete( file );
		try {
			InstalationFingerprint first = null, second = null, third = null;
			Support.CaptureConsole( () => {
				// The constructor is not public, so Activator is called with nonPublic set to
				// true.
				first = (InstalationFingerprint)Activator.CreateInstance( typeof( InstalationFingerprint ), true );
				second = (InstalationFingerprint)Activator.CreateInstance( typeof( InstalationFingerprint ), true );
				// Removing the PlayerPrefs copy before the third instance shows that the file
				// alone brings back the same fingerprint, and the file holds it as plain text.
				UnityEngine.PlayerPrefs.DeleteKey( WindowsJsonConstants.FINGERPRINT );
				third = (InstalationFingerprint)Activator.CreateInstance( typeof( InstalationFingerprint ), true );
			} );
			Guid.Parse( first.Fingerprint );
			Assert.Equal( first.Fingerprint, second.Fingerprint );
			Assert.Equal( first.Fingerprint, third.Fingerprint );
			Assert.Equal( first.Fingerprint, File.ReadAllText( file ) );
			// MacFingerprintStorage.Instance is expected to be unusable in this environment.
			Assert.False( MacFingerprintStorage.Instance.IsUsable );
		} finally {
			UnityEngine.PlayerPrefs.DeleteKey( WindowsJsonConstants.FINGERPRINT );
			File.Delete( file );
		}
	}

	[Fact]
	public void HealStateRunsTheWatcherAndWaits()
	{
		string watcher = Path.Combine( UnityEngine.Application.dataPath, "DRMWatcher.exe" );
		WriteKey( PrimaryKey );
		Start();
		// With a healthy storage and nothing installed, HealState returns false.
		Assert.False( WindowsFingerprintStorage.HealState() );
		InstallHeal();
		// DRMHeal.exe is copied into dataPath under the name DRMWatcher.exe, with the DLLs it
		// needs next to it.
		File.Copy( Path.Combine( HealFolder, "DRMHeal.exe" ), watcher, true );
		foreach ( var dll in Directory.GetFiles( HealFolder, "*.dll" ) )
			File.Copy( dll, Path.Combine( UnityEngine.Application.dataPath, Path.GetFileName( dll ) ), true );
		// With the primary key removed, HealState must return true and the key must be back with
		// 32 bytes.
		File.Delete( PrimaryKey );
		try {
			Assert.True( WindowsFingerprintStorage.HealState() );
			Assert.Equal( 32, File.ReadAllBytes( PrimaryKey ).Length );
		} finally {
			// The watcher copy is removed even if an assertion fails. The DLL copies in dataPath
			// stay.
			File.Delete( watcher );
		}
	}
}

public class HealthCheckTests : FingerprintEnvironment
{
	[Fact]
	public void AnUnusableStorageIsHealedAfterTheErrorDialog()
	{
		// No key is written, so the storage starts unusable. After the permissions dialog the heal
		// runs and restores a 32-byte primary key.
		InstallHeal();
		using ( var dialogs = new Support.Dialogs( DialogResult.OK ) ) {
			Support.CaptureConsole( WindowsDRMHealthCheck.PerformHealthCheck );
			Assert.Equal( new[] { "DRM: Fingerprint storage cannot be accessed. Please restore permissions." }, dialogs.Shown );
		}
		Assert.True( WindowsFingerprintStorage.Instance.IsUsable );
		Assert.Equal( 32, File.ReadAllBytes( PrimaryKey ).Length );
	}

	[Fact]
	public void AUsableStorageIsLeftAtOnce()
	{
		WriteKey( PrimaryKey );
		using ( var dialogs = new Support.Dialogs( DialogResult.OK ) ) {
			Support.CaptureConsole( WindowsDRMHealthCheck.PerformHealthCheck );
			// Shown is read only after a 300 ms pause, so a dialog raised shortly after
			// PerformHealthCheck returns would still fail the test.
			Thread.Sleep( 300 );
			Assert.Empty( dialogs.Shown );
		}
		Assert.True( WindowsFingerprintStorage.Instance.IsUsable );
	}

	[Fact]
	public void AMissingHealBinaryEndsInTheFailureDialog()
	{
		using ( var dialogs = new Support.Dialogs( DialogResult.OK ) ) {
			// With no key and no heal folder, the permissions dialog is followed by a failure
			// dialog whose text ends with the heal error codes, and the storage stays unusable.
			Support.CaptureConsole( WindowsDRMHealthCheck.PerformHealthCheck );
			Assert.Equal( 2, dialogs.Shown.Count );
			Assert.Equal( "DRM: Fingerprint storage cannot be accessed. Please restore permissions.", dialogs.Shown[0] );
			Assert.StartsWith( "DRM: Health check failed! Health check binary returned error(s): ", dialogs.Shown[1] );
			Assert.EndsWith( "FAIL, FAIL_HEAL_NOT_FOUND", dialogs.Shown[1] );
		}
		Assert.False( WindowsFingerprintStorage.Instance.IsUsable );
	}

	[Fact]
	public void OffTheMainThreadItOnlyLogsAnError()
	{
		WriteKey( PrimaryKey );
		// Init runs on this thread first, so Assert.Same can show that the check on another thread
		// replaced nothing and only wrote the log line that CaptureConsole returns.
		Support.CaptureConsole( () => WindowsFingerprintStorage.Init() );
		var before = WindowsFingerprintStorage.Instance;
		string output = Support.CaptureConsole( () => {
			var thread = new Thread( WindowsDRMHealthCheck.PerformHealthCheck );
			thread.Start();
			thread.Join();
		} );
		Assert.Contains( "[DRM] Not on main thread!", output );
		Assert.Same( before, WindowsFingerprintStorage.Instance );
	}
}
