/*
 * Tests the online logging path, where logs reach a local log server that appends each received
 * entry as one JSON line to Support.LogStore. The initialization flag, the Unsent queue and the
 * UUID field are private, so reflection reads and sets them. StartOnlineLogging starts the servers
 * and initializes the internal logger at most once per process. Tests then pump engine frames with
 * Support.RunFramesUntil so queued logs are sent. They read entries back filtered by a fresh GUID
 * marker, so lines left by other tests are ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SelbeRio.Common.Logging;
using SelbeRio.Common.Logging.Online;
using SelbeRio.Data.Registry;
using UnityEngine;
using Xunit;

public class OnlineLoggingTests
{
	private static readonly FieldInfo Initialized = typeof( OnlineLogger ).GetField( "InternalLoggerInitialized", BindingFlags.Static | BindingFlags.NonPublic );

	private static JObject[] Received( string marker )
	{
		// The store does not exist until the log server has written to it, so that case counts as
		// nothing received.
		if ( !File.Exists( Support.LogStore ) ) return new JObject[0];
		lock ( Support.LogStore ) {
			return File.ReadAllLines( Support.LogStore ).Select( JObject.Parse ).Where( l => ( (string)l["message"] ).Contains( marker ) ).ToArray();
		}
	}

	private static System.Collections.IList Unsent( InternalOnlineLogger logger )
	{
		// Reflection reads the private queue of logs not yet sent, letting tests see what is held
		// back.
		return (System.Collections.IList)typeof( InternalOnlineLogger ).GetField( "Unsent", BindingFlags.Instance | BindingFlags.NonPublic ).GetValue( logger );
	}

	private static void StartOnlineLogging()
	{
		Support.StartServers();
		// Initialization is skipped when another test has already run it in this process.
		if ( !(bool)Initialized.GetValue( null ) ) {
			OnlineLogger.InitializeInternalLogger();
		}
	}

	[Fact]
	public void DrmLogsArriveAtTheLogServerWithTheirLevel()
	{
		StartOnlineLogging();
		var logger = new OnlineLogger();
		EDULogger.RegisterLogger( logger );
		string marker = Guid.NewGuid().ToString();
		try {
			// Each log is waited for before the next is sent.
			void Send( Action log, string name )
			{
				Support.CaptureConsole( log );
				// Waiting for each log before sending the next keeps the store in send order,
				// which the assertion on levels relies on.
				Assert.True( Support.RunFramesUntil( () => Received( marker ).Any( l => ( (string)l["message"] ).Contains( name ) ) ) );
			}
			Send( () => EDULogger.Log( marker + " log", "DRM" ), "log" );
			Send( () => EDULogger.LogWarning( marker + " warning", "DRM" ), "warning" );
			Send( () => EDULogger.LogError( marker + " error", "SAVE_FILE" ), "error" );
			Send( () => EDULogger.LogError( marker + " critical", "DRM", "CRITICAL" ), "critical" );
			// Only the exception is waited for, but the OTHER log and the untagged error must
			// never arrive, since the final check lists exactly five entries.
			Send( () => {
				EDULogger.Log( marker + " other", "OTHER" );
				EDULogger.LogError( marker + " untagged" );
				EDULogger.LogException( new Exception( marker + " exception" ), "DRM" );
			}, "exception" );
			// A batch far longer than Uri.EscapeDataString takes in one piece.
			string bulk = Guid.NewGuid().ToString();
			Support.CaptureConsole( () => {
				// Forty logs of over 2000 characters each are sent and must all arrive.
				for ( int i = 0; i < 40; i++ ) EDULogger.Log( bulk + new string( 'x', 2000 ), "DRM" );
			} );
			Assert.True( Support.RunFramesUntil( () => Received( bulk ).Length == 40 ) );
		} finally {
			EDULogger.RemoveLogger( logger );
		}
		var logs = Received( marker );
		// Each message is cut after the marker and at its first newline, e.g. "<marker> warning"
		// gives "warning", then joined with the level number the server stored.
		Assert.Equal( new[] { "log:6", "warning:4", "error:3", "critical:2", "exception:3" },
			logs.Select( l => ( (string)l["message"] ).Split( new[] { marker + " " }, 2, StringSplitOptions.None )[1].Split( '\n' )[0] + ":" + (int)l["level"] ) );
		string id = new RegistryHelper().ReadString( RegistryHive.CurrentUser, @"Software\Lordalor EDU", "LoggingID" );
		// Every entry carries the logging id held in the registry.
		Assert.All( logs, l => Assert.Equal( id, (string)l["uuid"] ) );
		Assert.All( logs, l => Assert.Equal( Process.GetCurrentProcess().Id, (int)l["PID"] ) );
		// Timestamps are Unix seconds and must fall within the last minute.
		Assert.All( logs, l => Assert.InRange( (long)l["timestamp"], DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() ) );
		// Entry four is the critical log, sent with both tags.
		Assert.Equal( new JArray( "DRM", "CRITICAL" ), logs[3]["tags"] );
	}

	[Fact]
	public void AnOnlineLoggerMadeBeforeInitializationHandlesNothing()
	{
		bool was = (bool)Initialized.GetValue( null );
		// Forces the not-initialized state, and the finally block restores the previous value for
		// other tests.
		Initialized.SetValue( null, false );
		try {
			OnlineLogger logger = null;
			string output = Support.CaptureConsole( () => logger = new OnlineLogger() );
			Assert.Contains( "InternalLogger not initialized", output );
			Assert.False( logger.CanHandle( new[] { "DRM" }, false ) );
		} finally {
			Initialized.SetValue( null, was );
		}
	}

	[Fact]
	public void WithoutSendingNothingIsQueuedAndTheLoggingIdIsKept()
	{
		StartOnlineLogging();
		// While this file exists, logs are neither sent nor queued.
		string flag = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "EDU_DISABLE_LOGGING" );
		Directory.CreateDirectory( Path.GetDirectoryName( flag ) );
		File.WriteAllText( flag, "" );
		string marker = Guid.NewGuid().ToString();
		try {
			using ( var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( @"Software\Lordalor EDU", true ) ) {
				// With the stored id deleted, the first instance creates one, and the second must
				// read back the same value.
				key?.DeleteValue( "LoggingID", false );
			}
			var first = new GameObject( "first" ).AddComponent<InternalOnlineLogger>();
			var second = new GameObject( "second" ).AddComponent<InternalOnlineLogger>();
			var uuid = typeof( InternalOnlineLogger ).GetField( "UUID", BindingFlags.Instance | BindingFlags.NonPublic );
			Assert.Equal( uuid.GetValue( first ), uuid.GetValue( second ) );
			Assert.Equal( uuid.GetValue( first ), new RegistryHelper().ReadString( RegistryHive.CurrentUser, @"Software\Lordalor EDU", "LoggingID" ) );

			// Support.Call matches parameters by runtime types, so the empty string selects the
			// string parameter.
			Support.Call( first, "WriteLog", marker, new[] { "DRM" }, InternalOnlineLogger.LogLevel.INFO, "" );
			// The condition is never true, so this just runs frames for 2.5 seconds to give a send
			// the chance to happen.
			Support.RunFramesUntil( () => false, 2.5 );
			Assert.Empty( Received( marker ) );
			Assert.Empty( Unsent( first ) );
		} finally {
			File.Delete( flag );
		}

		// A failed server check drops what was queued while it ran, and nothing is queued after it.
		Environment.SetEnvironmentVariable( "UNITY_HOST_MAP", "logs.example=http://127.0.0.1:" + Support.CLOSED_PORT );
		try {
			var refused = new GameObject( "refused" ).AddComponent<InternalOnlineLogger>();
			Support.Call( refused, "WriteLog", marker, new[] { "DRM" }, InternalOnlineLogger.LogLevel.INFO, "" );
			// The log waits in the queue while the check is still running.
			Assert.Single( Unsent( refused ) );
			Support.CaptureConsole( () => Support.RunFramesUntil( () => false, 2 ) );
			Assert.Empty( Unsent( refused ) );
			Support.Call( refused, "WriteLog", marker, new[] { "DRM" }, InternalOnlineLogger.LogLevel.INFO, "" );
			Assert.Empty( Unsent( refused ) );
		} finally {
			// Rewrites the whole host map, restoring the log host along with the licence host.
			Support.MapLicenceTo( Support.LICENCE_PORT );
		}
	}
}
