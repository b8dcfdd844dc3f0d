// A stand-in for Unity's UnityWebRequest, not Unity itself: real HTTP on a worker thread. The
// variable UNITY_HOST_MAP ("host=http://127.0.0.1:port,...") sends a named host to another address.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
	public class DownloadHandler
	{
		internal byte[] Data = new byte[0];

		public string text => Encoding.UTF8.GetString( Data );
	}

	public class UploadHandler
	{
		internal byte[] Data;
	}

	public class UploadHandlerRaw : UploadHandler
	{
		public UploadHandlerRaw( byte[] data )
		{
			Data = data;
		}
	}

	public abstract class CertificateHandler
	{
		protected internal virtual bool ValidateCertificate( byte[] certificateData ) => false;
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		internal Task Work;

		public override bool isDone => Work.IsCompleted;
	}

	public class UnityWebRequest : IDisposable
	{
		public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

		private readonly string Url;
		private readonly string Method;
		private readonly System.Collections.Generic.Dictionary<string, string> Headers = new System.Collections.Generic.Dictionary<string, string>();
		private UnityWebRequestAsyncOperation Operation;

		public UploadHandler uploadHandler { get; set; }
		public DownloadHandler downloadHandler { get; set; }
		public CertificateHandler certificateHandler { get; set; }
		/// <summary>Seconds; 0 waits as long as the connection does.</summary>
		public int timeout { get; set; }
		public Result result { get; private set; }
		public string error { get; private set; }
		public bool isDone => Operation != null && Operation.isDone;

		public UnityWebRequest( string url, string method )
		{
			Url = url;
			Method = method;
		}

		public static UnityWebRequest Get( string uri )
		{
			return new UnityWebRequest( uri, "GET" ) { downloadHandler = new DownloadHandler() };
		}

		/// <summary>As Unity, the string is URL-escaped before it is sent.</summary>
		public static UnityWebRequest Post( string uri, string postData )
		{
			// No Content-Type header is set here, unlike Unity, where Post with a string body sets
			// it to application/x-www-form-urlencoded.
			return new UnityWebRequest( uri, "POST" ) {
				downloadHandler = new DownloadHandler(),
				uploadHandler = new UploadHandlerRaw( Encoding.UTF8.GetBytes( Uri.EscapeDataString( postData ) ) )
			};
		}

		public void SetRequestHeader( string name, string value )
		{
			Headers[name] = value;
		}

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			Operation = new UnityWebRequestAsyncOperation { Work = Task.Run( (Action)Send ) };
			return Operation;
		}

		private void Send()
		{
			try {
				var request = (HttpWebRequest)WebRequest.Create( MapHost( Url ) );
				request.Method = Method;
				if ( timeout > 0 ) {
					request.Timeout = timeout * 1000;
				}
				if ( certificateHandler != null ) {
					request.ServerCertificateValidationCallback = ( sender, certificate, chain, errors ) => certificateHandler.ValidateCertificate( certificate.GetRawCertData() );
				}
				foreach ( var header in Headers ) {
					if ( header.Key == "Content-Type" ) request.ContentType = header.Value;
					else if ( header.Key == "Accept" ) request.Accept = header.Value;
					else request.Headers[header.Key] = header.Value;
				}
				if ( uploadHandler?.Data != null ) {
					using ( var body = request.GetRequestStream() ) {
						body.Write( uploadHandler.Data, 0, uploadHandler.Data.Length );
					}
				}
				using ( var response = (HttpWebResponse)request.GetResponse() ) {
					Read( response );
				}
				result = Result.Success;
			} catch ( WebException e ) when ( e.Response is HttpWebResponse response ) {
				Read( response );
				error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.StatusDescription;
				result = Result.ProtocolError;
			} catch ( Exception e ) {
				error = e.Message;
				result = Result.ConnectionError;
			}
		}

		private void Read( HttpWebResponse response )
		{
			using ( var body = new MemoryStream() ) {
				response.GetResponseStream().CopyTo( body );
				if ( downloadHandler != null ) {
					downloadHandler.Data = body.ToArray();
				}
			}
		}

		private static string MapHost( string url )
		{
			var uri = new Uri( url );
			var map = ( Environment.GetEnvironmentVariable( "UNITY_HOST_MAP" ) ?? "" ).Split( ',' )
				.Select( entry => entry.Split( new[] { '=' }, 2 ) ).FirstOrDefault( pair => pair.Length == 2 && pair[0].Trim() == uri.Host );
			return map == null ? url : map[1].Trim().TrimEnd( '/' ) + uri.PathAndQuery;
		}

		/// <summary>
		/// This is empty in this stub, unlike Unity, where Dispose releases the request and by
		/// default disposes its upload and download handlers.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
