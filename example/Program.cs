// Plays the game's part: starts logging, checks the DRM health, asks the DRM backend for support
// and purchase, activates a key when one is given, and runs the engine's frames until all is in.
//   Example.exe SAVE_FOLDER PACKAGE_NAME [KEY]
using System;
using System.Diagnostics;
using System.Threading;
using SelbeRio.Common.Logging;
using SelbeRio.Common.Logging.Online;
using SelbeRio.Interface.DRM.Code.V4;
using SelbeRio.Interface.DRM.Code.V4.Activation;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint.Storage;
using UnityEngine;

public static class Program
{
	[STAThread]
	public static int Main( string[] args )
	{
		if ( args.Length < 2 ) {
			Console.Error.WriteLine( "usage: Example.exe SAVE_FOLDER PACKAGE_NAME [KEY]" );
			return 2;
		}
		string saveFolder = args[0], packageName = args[1], key = args.Length > 2 ? args[2] : null;

		EDULogger.RegisterFileWriter( packageName, DRMLogFileWriter.Create );
		OnlineLogger.InitializeInternalLogger();
		EDULogger.RegisterLogger( new OnlineLogger() );

		WindowsDRMHealthCheck.PerformHealthCheck();

		bool? supported = null, purchased = null;
		ActivationStatusCode? activation = null;
		var backend = new CodeDRMBackendV4();
		backend.SupportDispatched += value => Console.WriteLine( "Supported: " + ( supported = value ) );
		backend.PurchasedDispatched += value => Console.WriteLine( "Purchased: " + ( purchased = value ) );
		backend.Initialize( new DRMV4Param( saveFolder, packageName ) );
		backend.QuerySupport();
		backend.QueryPurchaseStatus();

		if ( key != null ) {
			Activation.Activate( key, packageName, WindowsFingerprintStorage.Instance,
				( code, result, transmitError ) => Console.WriteLine( "Activation: " + ( activation = code ) ) );
		}

		// Frames until the results are in, then long enough for the online logger's next batch.
		var clock = Stopwatch.StartNew();
		while ( ( supported == null || purchased == null || ( key != null && activation == null ) ) && clock.Elapsed.TotalSeconds < 30 ) {
			RunFrame();
		}
		var sending = Stopwatch.StartNew();
		while ( sending.Elapsed.TotalSeconds < 2.5 ) {
			RunFrame();
		}
		Application.Quit();
		return supported == null || purchased == null ? 1 : 0;
	}

	private static void RunFrame()
	{
		EngineLoop.RunFrame();
		Thread.Sleep( 16 );
	}
}
