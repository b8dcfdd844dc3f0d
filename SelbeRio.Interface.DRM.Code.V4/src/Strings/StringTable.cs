/*
 * Each method returns a fixed string, so every call gives the same value; the ones that forward to
 * CommonTags or WindowsJsonConstants keep those values defined in one place. ActivationClient
 * joins GetString81 with the paths 84, 85 and 88 by plain concatenation, so the host ends without
 * a slash and each path starts with one.
 */
using SelbeRio.Common.Logging;
using SelbeRio.Interface.DRM.Code.V4.Activation.Converter;

namespace App.Strings
{
	/// <summary>
	/// The DRM part's strings: tags, messages, paths, names and the shared values of its servers.
	/// GetString31, the vendor's signing certificate, is not in these sources: it stays a placeholder,
	/// so no activation verifies.
	/// </summary>
	public static class StringTable
	{
		public static string GetString0() => "DRM backend not initialized with a DRMV4Param";
		public static string GetString1() => CommonTags.DRM;
		public static string GetString16() => CommonTags.CRITICAL;
		public static string GetString17() => "no verified v4 activation, converting the v3 activation";
		public static string GetString27() => "ProgramData";
		public static string GetString28() => "vendorapp";
		public static string GetString31() => "<vendor-signing-certificate-base64>";
		/// <summary>
		/// {0} is a string.Format placeholder; the backticks are literal.
		/// </summary>
		public static string GetString34() => "`{0}` does not correspond to an existing API status";
		public static string GetString38() => "DRM";
		/// <summary>
		/// The heal binary takes this as its argument word for repairing the validation key.
		/// </summary>
		public static string GetString53() => "validationkey";
		/// <summary>
		/// The heal binary takes this as its argument word for repairing the fingerprint's registry
		/// keys.
		/// </summary>
		public static string GetString54() => "fingerprint";
		public static string GetString57() => "DRMHeal.exe";
		public static string GetString58() => "DRM";
		public static string GetString61() => "activation not sent: ";
		public static string GetString62() => "activation of key ";
		public static string GetString63() => " failed: network error";
		public static string GetString64() => " failed: no response";
		public static string GetString65() => "activation of key ";
		public static string GetString66() => " succeeded";
		public static string GetString67() => " failed: the response did not verify";
		public static string GetString68() => " refused by the server: ";
		public static string GetString81() => "https://license.example";
		/// <summary>
		/// ActivationClient's AES key, which EncryptString requires to be exactly 32 UTF-8 bytes.
		/// It has 32 ASCII characters, so AES-256 is used, and the licence server in stubs decrypts
		/// with the same value.
		/// </summary>
		public static string GetString82() => "VsyayZ8nCcOfl3CunxYokALk6LdbxaLU";
		/// <summary>
		/// Handed to UpgradeRequest and ActivationRequest through GetKey.
		/// </summary>
		public static string GetString83() => "tZMT1lnim3MV6HRknfypoWLszva7jwER5W1NmkkA";
		public static string GetString84() => "/api/v4/upgrade";
		/// <summary>
		/// ActivationClient fills {0} with the user id; the server in stubs drops the {0} and
		/// matches the rest as a prefix.
		/// </summary>
		public static string GetString85() => "/api/v4/status/{0}";
		public static string GetString88() => "/api/v4/activate";
		public static string GetString91() => "Fingerprint";
		public static string GetString96() => "\\installation.fingerprint";
		/// <summary>
		/// Differs from GetString98 only in letter case; Windows registry key names ignore case, so
		/// both name the same subkey path.
		/// </summary>
		public static string GetString97() => "SOFTWARE\\vendorapp\\DRM";
		public static string GetString98() => "Software\\vendorapp\\DRM";
		/// <summary>
		/// GetString99 is a full path from the volume root and GetString100 only the file name.
		/// Both begin with a backslash, and Path.Combine treats such a second part as rooted and
		/// drops the first.
		/// </summary>
		public static string GetString99() => "\\ProgramData\\vendorapp\\validation.key";
		public static string GetString100() => "\\validation.key";
		public static string GetString101() => "fingerprint storage not initialized, call Init first";
		public static string GetString102() => WindowsJsonConstants.SERVER_TOKEN_KEY;
		public static string GetString103() => "";
		public static string GetString104() => WindowsJsonConstants.SERVER_TOKEN;
		public static string GetString105() => "fingerprint type not supported by this storage";
		public static string GetString106() => "fingerprint storage already initialized";
		public static string GetString107() => "could not refresh the fallback validation key";
		public static string GetString108() => "validation key not found on the system volume, trying the fallback";
		public static string GetString109() => "no valid validation key";
		public static string GetString110() => "could not read the primary fingerprint: ";
		public static string GetString111() => "could not write the fallback fingerprint";
		public static string GetString112() => "fingerprint restored from the fallback";
		public static string GetString113() => "could not restore the primary fingerprint";
		public static string GetString114() => "no fingerprint found, creating one";
		public static string GetString115() => "could not store the new fingerprint";
		public static string GetString116() => "primary fingerprint value is empty";
		public static string GetString117() => "V1:";
		public static string GetString118() => "byxKJjon3wf5nK3J69WqztBXMU0qP1hC";
		public static string GetString119() => "primary fingerprint is not Base64";
		public static string GetString120() => "primary fingerprint does not decrypt";
		public static string GetString121() => "FP:";
		public static string GetString122() => "primary fingerprint has no valid prefix";
		public static string GetString123() => "primary fingerprint converted";
		public static string GetString124() => "could not store the converted primary fingerprint";
		public static string GetString125() => "could not write the fingerprint to the machine registry: ";
		public static string GetString126() => "fingerprint written to the user registry";
		public static string GetString127() => "could not write the fingerprint to the user registry: ";
		/// <summary>
		/// The heal binary compares its own file name with this; on a match it repairs both the
		/// validation key and the fingerprint when called with no argument.
		/// </summary>
		public static string GetString128() => "DRMWatcher.exe";
		public static string GetString129() => "could not run the watcher: ";
		public static string GetString130() => "could not read the fingerprint from the registry: ";
		/// <summary>
		/// The heal binary uses this as the volume root when the Windows folder path is shorter
		/// than three characters.
		/// </summary>
		public static string GetString131() => "\\";
		public static string GetString132() => "activation verify param missing";
		public static string GetString133() => "activation verify param empty";
		public static string GetString134() => "activation is for another package";
		public static string GetString135() => "activation is for another fingerprint";
		public static string GetString136() => "4.0";
		public static string GetString137() => "licenses";
		public static string GetString138() => ".lic";
		public static string GetString139() => "license.json";
		public static string GetString140() => "could not save the activation after retries: ";
		public static string GetString141() => "could not save the activation: ";
		public static string GetString142() => "DRMv4Activation";
		public static string GetString143() => "activation copies differ, saving them again";
		public static string GetString144() => "could not read the activation file: ";
		public static string GetString145() => "no activation saved";
		public static string GetString146() => "activation file did not verify";
		public static string GetString147() => "activation file did not parse: ";
		public static string GetString148() => "prefs activation did not verify";
		public static string GetString149() => "prefs activation not usable: ";
		public static string GetString150() => "deleting the activation: ";
		public static string GetString151() => "could not delete the activation file: ";
		/// <summary>
		/// Sent as the Api-Key header on every ActivationClient request, while GetString83 goes
		/// into the request objects.
		/// </summary>
		public static string GetString179() => "hoPhtedpS5XZfwTRKTqT5pt9MLguGijJWuFyhFq0";
	}
}
