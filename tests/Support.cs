/*
 * Helpers shared by the test files: starting the local log and licence servers, pointing host
 * names at them through UNITY_HOST_MAP, pumping engine frames, capturing console output, calling
 * non-public methods, and answering message boxes. ServersStarted is the only shared state, so the
 * servers start at most once per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SelbeRio.Common.ThreadTracker;
using UnityEngine;

/// <summary>What the tests share: the engine's frames, the stand-in servers, the console, dialogs.</summary>
public static class Support
{
	/// <summary>
	/// StartServers starts servers on LOG_PORT and LICENCE_PORT only, so nothing listens on
	/// CLOSED_PORT.
	/// </summary>
	public const int LOG_PORT = 18701, LICENCE_PORT = 18702, CLOSED_PORT = 18709;
	public static readonly string LogStore = Path.Combine( Path.GetTempPath(), "selberio-test-logs.jsonl" );
	private static bool ServersStarted;

	/// <summary>The test thread is the engine's main thread, as the game's start would make it.</summary>
	static Support()
	{
		UnityThreadTracker.IsMainThread();
	}

	public static void StartServers()
	{
		if ( !ServersStarted ) {
			// The store is cleared only on the first start, so entries persist across tests in one
			// run.
			File.Delete( LogStore );
			StubServers.Program.Start( "log", LOG_PORT, LogStore );
			StubServers.Program.Start( "licence", LICENCE_PORT, null );
			ServersStarted = true;
		}
		// Runs on every call, undoing any test that pointed the licence host elsewhere.
		MapLicenceTo( LICENCE_PORT );
	}

	public static void MapLicenceTo( int port )
	{
		Environment.SetEnvironmentVariable( "UNITY_HOST_MAP", $"logs.example=http://127.0.0.1:{LOG_PORT},api.logs.example=http://127.0.0.1:{LOG_PORT},license.example=http://127.0.0.1:{port}" );
	}

	public static bool RunFramesUntil( Func<bool> done, double seconds = 15 )
	{
		var clock = Stopwatch.StartNew();
		while ( !done() && clock.Elapsed.TotalSeconds < seconds ) {
			EngineLoop.RunFrame();
			Thread.Sleep( 10 );
		}
		// Checked again after the loop, so a condition met on the last frame still counts as
		// success.
		return done();
	}

	public static string CaptureConsole( Action action )
	{
		var old = Console.Out;
		var text = new StringWriter();
		Console.SetOut( text );
		try {
			action();
		} finally {
			// The console is restored even if the action throws.
			Console.SetOut( old );
		}
		return text.ToString();
	}

	public static object Call( object target, string method, params object[] args )
	{
		// A Type target means a static call with no instance. Every argument must be non-null,
		// because its runtime type selects the overload.
		var type = target as Type ?? target.GetType();
		return type.GetMethod( method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
			null, args.Select( a => a.GetType() ).ToArray(), null ).Invoke( target is Type ? null : target, args );
	}

	/// <summary>Answers every message box shown while it lives, keeping each one's title and text.</summary>
	public sealed class Dialogs : IDisposable
	{
		public readonly List<string> Shown = new List<string>();
		private volatile bool Stop;

		public Dialogs( DialogResult answer )
		{
			var text = Type.GetType( "System.Windows.Forms.MessageBox+MessageBoxForm, System.Windows.Forms" )
				.GetField( "msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic );
			// A background thread polls open forms every 100 ms. Each message box's text is read
			// from the private msgbox_text field.
			new Thread( () => {
				var answered = new HashSet<Form>();
				while ( true ) {
					Thread.Sleep( 100 );
					if ( Stop ) return;
					Form[] forms;
					try {
						forms = System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray();
					} catch ( InvalidOperationException ) {
						// OpenForms can throw while forms open or close, and that poll is then
						// skipped.
						continue;
					}
					// HashSet.Add is true only the first time, so each form is recorded and
					// answered once.
					foreach ( var form in forms.Where( f => answered.Add( f ) ) ) {
						lock ( Shown ) {
							Shown.Add( form.Text + ": " + text.GetValue( form ) );
						}
						// The answer is set on the form's own thread, which closes the modal box.
						form.BeginInvoke( (Action)( () => form.DialogResult = answer ) );
					}
				}
			} ) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			// The thread sees this at its next poll, up to 100 ms later, and exits.
			Stop = true;
		}
	}
}
