// Stand-ins for the log server and the licence server, not the real servers. Each listens on
// loopback; UNITY_HOST_MAP points the code's hosts at them.
//   StubServers log PORT STORE   keeps each log it receives as one JSON line in STORE
//   StubServers licence PORT     reads activation and upgrade requests and refuses every one
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using App.Strings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServers
{
	/// <summary>
	/// Each listener answers requests one at a time on a single background thread. Log bodies are
	/// checked against an HMAC-SHA256 hex signature after the last semicolon, then AES-decrypted,
	/// and each entry of logs is appended to STORE as a line. Licence bodies are unescaped,
	/// Base64-decoded and AES-ECB decrypted with ActivationClient's GetString82 key; a body that
	/// fails any step gets ERROR with PARSE_FAIL. Status requests always get OK with null Data.
	/// </summary>
	public static class Program
	{
		// Shared with InternalOnlineLogger and OnlineLoggerCrypto.
		private const string SIGNATURE_SECRET = "cm1OHD4OqSNCaxPzyrbrSYE5gzhnTpaFQQOEAKpEM7D=";
		private const string LOG_KEY = "WVNyUG1nZ2JuUlpqVU9mZlVQZ0pldXN6cmJvdGNDdVk=";
		private const string LOG_IV = "SGVtNHZpOGNCdUNGekI3bQ==";

		public static int Main( string[] args )
		{
			if ( args.Length < 2 || ( args[0] == "log" && args.Length < 3 ) ) {
				Console.Error.WriteLine( "usage: StubServers log PORT STORE | licence PORT" );
				return 2;
			}
			Start( args[0], int.Parse( args[1] ), args.Length > 2 ? args[2] : null ).Join();
			return 0;
		}

		/// <summary>Serves on 127.0.0.1:port on a background thread until the process ends.</summary>
		public static Thread Start( string kind, int port, string store )
		{
			var listener = new HttpListener();
			listener.Prefixes.Add( "http://127.0.0.1:" + port + "/" );
			listener.Start();
			Console.WriteLine( kind + " stand-in listening on 127.0.0.1:" + port );
			var thread = new Thread( () => {
				while ( true ) {
					var context = listener.GetContext();
					string body = new StreamReader( context.Request.InputStream ).ReadToEnd();
					string path = context.Request.Url.AbsolutePath;
					var answer = kind == "log" ? Log( path, body, store ) : Licence( path, body );
					context.Response.StatusCode = answer.Item1;
					byte[] bytes = Encoding.UTF8.GetBytes( answer.Item2 );
					context.Response.OutputStream.Write( bytes, 0, bytes.Length );
					context.Response.Close();
				}
			} ) { IsBackground = true };
			thread.Start();
			return thread;
		}

		private static Tuple<int, string> Log( string path, string body, string store )
		{
			if ( path.EndsWith( "/uploads/LOGGER" ) ) {
				return Tuple.Create( 200, "1" );
			}
			if ( !path.EndsWith( "/Logging/WriteLog" ) ) {
				return Tuple.Create( 404, "" );
			}
			int split = body.LastIndexOf( ';' );
			if ( split < 0 ) {
				return Tuple.Create( 400, "no signature" );
			}
			string cipherText = Uri.UnescapeDataString( body.Substring( 0, split ) );
			string hmac;
			using ( var sign = new HMACSHA256( Encoding.UTF8.GetBytes( Base64Text( SIGNATURE_SECRET ) ) ) ) {
				hmac = BitConverter.ToString( sign.ComputeHash( Encoding.UTF8.GetBytes( cipherText ) ) ).Replace( "-", "" ).ToLower();
			}
			if ( hmac != body.Substring( split + 1 ) ) {
				Console.WriteLine( "log batch refused: wrong signature" );
				return Tuple.Create( 403, "wrong signature" );
			}
			string json;
			using ( var aes = new AesCryptoServiceProvider() )
			using ( var decryptor = aes.CreateDecryptor( Encoding.ASCII.GetBytes( Base64Text( LOG_KEY ) ), Encoding.ASCII.GetBytes( Base64Text( LOG_IV ) ) ) ) {
				byte[] data = Convert.FromBase64String( cipherText );
				json = Encoding.UTF8.GetString( decryptor.TransformFinalBlock( data, 0, data.Length ) );
			}
			foreach ( var log in JObject.Parse( json )["logs"] ) {
				string line = log.ToString( Formatting.None );
				lock ( store ) {
					File.AppendAllText( store, line + "\n" );
				}
				Console.WriteLine( "log: " + line );
			}
			return Tuple.Create( 200, "" );
		}

		private static Tuple<int, string> Licence( string path, string body )
		{
			if ( path.StartsWith( StringTable.GetString85().Replace( "{0}", "" ) ) ) {
				return Answer( "OK", null, false );
			}
			bool activate = path == StringTable.GetString88();
			if ( !activate && path != StringTable.GetString84() ) {
				return Tuple.Create( 404, "" );
			}
			JObject request;
			try {
				using ( var aes = Aes.Create() ) {
					aes.Key = Encoding.UTF8.GetBytes( StringTable.GetString82() );
					aes.Mode = CipherMode.ECB;
					aes.Padding = PaddingMode.PKCS7;
					byte[] data = Convert.FromBase64String( Uri.UnescapeDataString( body ) );
					request = JObject.Parse( Encoding.UTF8.GetString( aes.CreateDecryptor().TransformFinalBlock( data, 0, data.Length ) ) );
				}
			} catch ( Exception e ) {
				Console.WriteLine( "licence request unreadable: " + e.Message );
				return Answer( "ERROR", "PARSE_FAIL", null );
			}
			Console.WriteLine( "licence request refused: " + request.ToString( Formatting.None ) );
			return activate ? Answer( "ERROR", "KEY_FAIL_NOT_FOUND", null ) : Answer( "ERROR", "UPGRADE:INVALID_KEY_ID", null );
		}

		private static Tuple<int, string> Answer( string status, string message, object data )
		{
			return Tuple.Create( 200, JsonConvert.SerializeObject( new JObject { ["Status"] = status, ["Message"] = message, ["Data"] = JToken.FromObject( data ?? JValue.CreateNull() ) } ) );
		}

		private static string Base64Text( string base64 )
		{
			return Encoding.UTF8.GetString( Convert.FromBase64String( base64 ) );
		}
	}
}
