// A stand-in for the installer's heal binary, not the real one. It repairs what its argument names
// (the validation key, the fingerprint's registry keys, or "normal" for both) and exits with
// HealReturnValues flags. Copied under the watcher's name (StringTable.GetString128) it repairs both.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using App.Strings;
using Microsoft.Win32;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage;

namespace DRMHeal
{
	public static class Program
	{
		public static int Main( string[] args )
		{
			bool watcher = Path.GetFileName( typeof( Program ).Assembly.Location ) == StringTable.GetString128();
			string arg = args.Length > 0 ? args[0] : watcher ? "normal" : null;
			if ( arg == null ) {
				return (int)( HealReturnValues.FAIL | HealReturnValues.FAIL_NO_ARGS );
			}
			var result = HealReturnValues.SUCCESS;
			if ( arg == StringTable.GetString53() || arg == "normal" ) {
				result |= HealValidationKey();
			}
			if ( arg == StringTable.GetString54() || arg == "normal" ) {
				result |= HealRegistry( Registry.LocalMachine, WindowsFingerprintStorage.RegistryPath, HealReturnValues.FAIL_FINGERPRINT_PRIMARY_WRITE_WARN );
				result |= HealRegistry( Registry.CurrentUser, WindowsFingerprintStorage.FallbackRegistryPath, HealReturnValues.FAIL_FINGERPRINT_FALLBACK_WRITE_WARN );
			}
			Console.WriteLine( "heal " + arg + ": " + result );
			return (int)result;
		}

		/// <summary>Writes a new 32-byte validation key on the system volume where none is valid.</summary>
		private static HealReturnValues HealValidationKey()
		{
			string windows = Environment.GetFolderPath( Environment.SpecialFolder.Windows );
			string volume = windows.Length >= 3 ? windows.Substring( 0, 3 ) : StringTable.GetString131();
			string path = Path.Combine( volume, WindowsFingerprintStorage.ValidationKeyPath.TrimStart( '\\' ) );
			try {
				if ( File.Exists( path ) ) {
					byte[] key = File.ReadAllBytes( path );
					if ( key.Length == 32 && key.Any( b => b != 0 ) ) {
						return HealReturnValues.SUCCESS;
					}
				}
				var newKey = new byte[32];
				using ( var random = RandomNumberGenerator.Create() ) {
					random.GetBytes( newKey );
				}
				Directory.CreateDirectory( Path.GetDirectoryName( path ) );
				File.WriteAllBytes( path, newKey );
				return HealReturnValues.SUCCESS;
			} catch ( Exception ) {
				return HealReturnValues.FAIL | HealReturnValues.FAIL_PRIMARY_WRITE_WARN;
			}
		}

		/// <summary>Makes sure the fingerprint's registry key exists and can be written.</summary>
		private static HealReturnValues HealRegistry( RegistryKey root, string keyPath, HealReturnValues failure )
		{
			try {
				using ( root.CreateSubKey( keyPath, true ) ) {
					return HealReturnValues.SUCCESS;
				}
			} catch ( Exception ) {
				return HealReturnValues.FAIL | failure;
			}
		}
	}
}
