/*
 * Exercises the logging layer: EDULogger's static calls, the loggers registered with it, and the
 * file writers whose output lands in log files on disk. SpyLogger and TestFileWriter are
 * subclasses that expose protected behaviour. SpyLogger records each call in order, and
 * TestFileWriter writes into a temp folder capped at three files. Each test runs its logging
 * inside Support.CaptureConsole to read console output, then reads the newest matching log file.
 * Tests that register a spy also remove it, either in a finally block or inside the captured
 * action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelbeRio.Common.Logging;
using SelbeRio.Common.Logging.File;
using SelbeRio.Interface.DRM.Code.V4;
using UnityEngine;
using Xunit;

public class LoggingTests
{
	/// <summary>Keeps every log it is given, as "Level [tags] message".</summary>
	public class SpyLogger : FilteredLogger
	{
		/// <summary>
		/// One entry per call, in arrival order, so tests can compare the whole sequence with
		/// Assert.Equal.
		/// </summary>
		public readonly List<string> Received = new List<string>();
		public SpyLogger( params string[] tags ) : base( tags ) { }
		/// <summary>
		/// The entry is the level word, a space, then WriteTag's text, e.g. level "Error", tags
		/// {"A"} and message "x" give "Error [A] x".
		/// </summary>
		private void Keep( string level, string[] tags, object message ) => Received.Add( level + " " + WriteTag( tags, message ) );
		public override void LogError( string[] tags, object message ) => Keep( "Error", tags, message );
		/// <summary>
		/// Every context overload drops the context, so it produces the same entry as the overload
		/// without it.
		/// </summary>
		public override void LogError( string[] tags, object message, UnityEngine.Object context ) => Keep( "Error", tags, message );
		/// <summary>
		/// Only the exception's Message is kept, so entries made here carry no type name.
		/// </summary>
		public override void LogException( string[] tags, Exception exception ) => Keep( "Exception", tags, exception.Message );
		public override void LogException( string[] tags, Exception exception, UnityEngine.Object context ) => Keep( "Exception", tags, exception.Message );
		public override void LogWarning( string[] tags, object message ) => Keep( "Warning", tags, message );
		public override void LogWarning( string[] tags, object message, UnityEngine.Object context ) => Keep( "Warning", tags, message );
		public override void Log( string[] tags, object message ) => Keep( "Log", tags, message );
		public override void Log( string[] tags, object message, UnityEngine.Object context ) => Keep( "Log", tags, message );
		/// <summary>
		/// Exposes the protected WriteTag so its formatting can be checked directly.
		/// </summary>
		public string Tagged( string[] tags, object message ) => WriteTag( tags, message );
	}

	public class TestFileWriter : LogFileWriter
	{
		/// <summary>
		/// Static so tests can clear and search the folder before any writer exists.
		/// </summary>
		public static string Folder = System.IO.Path.Combine( System.IO.Path.GetTempPath(), "selberio-test-writer" );
		/// <summary>
		/// The base argument is the file name prefix, which is why the tests search "TESTW_*.log".
		/// CreateFile runs at construction, so the file and the count guard happen as soon as the
		/// writer is made.
		/// </summary>
		public TestFileWriter() : base( "TESTW" ) { CreateFile(); }
		/// <summary>
		/// Only logs carrying the TESTFILE tag are routed to this writer.
		/// </summary>
		public override HashSet<string> HandledTags => new HashSet<string> { "TESTFILE" };
		protected override bool GuardFileCount => true;
		/// <summary>
		/// Together with GuardFileCount this keeps at most three files in Folder, as
		/// FileCountGuardDeletesTheOldestFiles checks.
		/// </summary>
		protected override int MaxFileCount => 3;
		protected override string FolderPath => Folder;
		public string FilePath => FullFilePath;
		public string Tagged( string[] tags, object message ) => WriteTag( tags, message );
	}

	public static string ReadShared( string path )
	{
		// FileShare.ReadWrite lets the file open while a writer still holds it open for writing.
		// Without it the open can fail with a sharing IOException.
		using ( var stream = new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
			return new StreamReader( stream ).ReadToEnd();
	}

	private static string NewestFile( string folder, string pattern )
	{
		// The file with the latest write time wins, and Last throws if nothing matches the
		// pattern.
		return new DirectoryInfo( folder ).GetFiles( pattern ).OrderBy( f => f.LastWriteTimeUtc ).Last().FullName;
	}

	[Fact]
	public void LogsReachTheConsoleAndTheGeneralFile()
	{
		// On the console the tags stand in brackets before the message, while the exception shows
		// its short type name.
		string output = Support.CaptureConsole( () => {
			EDULogger.Log( "plain message" );
			EDULogger.LogWarning( "warned", "A" );
			EDULogger.LogError( "failed", "A", "B" );
			EDULogger.LogException( new InvalidOperationException( "boom" ), new GameObject( "context" ), "A" );
		} );
		Assert.Contains( "plain message", output );
		Assert.Contains( "[A] warned", output );
		Assert.Contains( "[A][B] failed", output );
		Assert.Contains( "InvalidOperationException: boom", output );

		// The general file adds the level as the first tag and writes the full exception type
		// name. The plain log is only checked to follow some bracketed prefix.
		string file = ReadShared( NewestFile( UnityEngine.Application.persistentDataPath, "GENERAL_*.log" ) );
		Assert.Contains( "]plain message", file );
		Assert.Contains( "[WARNING][A] warned", file );
		Assert.Contains( "[ERROR][A][B] failed", file );
		Assert.Contains( "[EXCEPTION][A] System.InvalidOperationException: boom", file );
	}

	[Fact]
	public void GameDebugLogsAreCapturedOnceAndOwnConsoleOutputIsNot()
	{
		// The filter takes the level tags that game Debug calls arrive with, plus OWN for
		// EDULogger's own call.
		var spy = new SpyLogger( "ERROR", "WARNING", "EXCEPTION", "OWN" );
		EDULogger.RegisterLogger( spy );
		try {
			Support.CaptureConsole( () => {
				UnityEngine.Debug.LogError( "game error" );
				UnityEngine.Debug.LogWarning( "game warning" );
				UnityEngine.Debug.LogException( new ArgumentException( "game exception" ) );
				UnityEngine.Debug.Log( "game log" );
				EDULogger.LogError( "own error", "OWN" );
			} );
			// Debug.Log carries no filtered tag and is absent, and the exception arrives as an
			// Error tagged EXCEPTION. "own error" appears just once, tagged OWN, so EDULogger's
			// own console output is not fed back in as another ERROR log.
			Assert.Equal( new[] {
				"Error [ERROR] game error",
				"Warning [WARNING] game warning",
				"Error [EXCEPTION] ArgumentException: game exception",
				"Error [OWN] own error" }, spy.Received );
		} finally {
			// Runs even when the assertion fails, so the spy does not keep receiving logs in later
			// tests.
			EDULogger.RemoveLogger( spy );
		}
	}

	[Fact]
	public void LoggersAreRegisteredOnceFilteredAndRemoved()
	{
		var spy = new SpyLogger( "ERROR", "MINE" );
		EDULogger.RegisterLogger( spy );
		Support.CaptureConsole( () => {
			// The duplicate registration makes EDULogger log "Logger already registered" tagged
			// ERROR, which the spy's ERROR filter accepts.
			EDULogger.RegisterLogger( spy );
			EDULogger.Log( "mine", "MINE" );
			EDULogger.Log( "other", "OTHER" );
			EDULogger.Log( "untagged" );
			// Removal is by type, so "after removal" must not reach the spy.
			EDULogger.RemoveLogger<SpyLogger>();
			EDULogger.Log( "after removal", "MINE" );
		} );
		Assert.Equal( new[] { "Error [ERROR] Logger already registered", "Log [MINE] mine" }, spy.Received );
		Assert.Throws<ArgumentNullException>( () => EDULogger.RemoveLogger( null ) );
	}

	[Fact]
	public void FileWritersAreRegisteredRoutedByTagAndRemoved()
	{
		// The DRM writer writes under Documents, with file names starting with the prefix given at
		// registration.
		string drmFolder = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments ), "vendorapp-debug" );
		Support.CaptureConsole( () => {
			// One writer is registered by prefix and factory, the other by generic type.
			EDULogger.RegisterFileWriter( "com.test.files", DRMLogFileWriter.Create );
			EDULogger.RegisterFileWriter<TestFileWriter>();
			EDULogger.Log( "drm line", "DRM" );
			EDULogger.Log( "test line", "TESTFILE" );
			EDULogger.Log( "general line", "OTHER" );
			// True means a writer of that type was removed, and a second removal of the same type
			// returns false.
			Assert.True( EDULogger.RemoveFileWriter<DRMLogFileWriter>() );
			Assert.True( EDULogger.RemoveFileWriter<TestFileWriter>() );
			Assert.False( EDULogger.RemoveFileWriter<DRMLogFileWriter>() );
			EDULogger.Log( "after removal", "DRM" );
		} );
		string drm = ReadShared( NewestFile( drmFolder, "com.test.files_*.log" ) );
		Assert.Contains( "[DRM] drm line", drm );
		// OTHER matches neither writer, so that line goes only to the general file.
		Assert.DoesNotContain( "general line", drm );
		Assert.DoesNotContain( "after removal", drm );
		string test = ReadShared( NewestFile( TestFileWriter.Folder, "TESTW_*.log" ) );
		Assert.Contains( "[TESTFILE] test line", test );
		Assert.DoesNotContain( "drm line", test );
	}

	[Fact]
	public void FileCountGuardDeletesTheOldestFiles()
	{
		Directory.CreateDirectory( TestFileWriter.Folder );
		// Files from earlier tests are cleared so only the five made here count toward the cap.
		foreach ( var file in Directory.GetFiles( TestFileWriter.Folder ) ) File.Delete( file );
		for ( int i = 0; i < 5; i++ ) {
			string path = Path.Combine( TestFileWriter.Folder, "TESTW_old" + i + ".log" );
			File.WriteAllText( path, "" );
			// The file for i = 0 gets a write time 10 days back and the one for i = 4 gets 6 days
			// back, so old0 is the oldest.
			File.SetLastWriteTime( path, DateTime.Now.AddDays( i - 10 ) );
		}
		// The new file makes six, and with MaxFileCount 3 the guard deletes old0, old1 and old2.
		var writer = new TestFileWriter();
		writer.Dispose();
		var left = Directory.GetFiles( TestFileWriter.Folder ).Select( Path.GetFileName ).OrderBy( n => n ).ToArray();
		// Both sides are sorted by name because GetFiles returns no fixed order.
		Assert.Equal( new[] { "TESTW_old3.log", "TESTW_old4.log", Path.GetFileName( writer.FilePath ) }.OrderBy( n => n ), left );
	}

	[Fact]
	public void TagsAreWrittenInFrontOfTheMessage()
	{
		var logger = new SpyLogger( "X" );
		// Each tag is bracketed, then one space, then the message. With no tags the message stands
		// alone, and null tags with a null message give "null".
		Assert.Equal( "[A][B] text", logger.Tagged( new[] { "A", "B" }, "text" ) );
		Assert.Equal( "text", logger.Tagged( new string[0], "text" ) );
		Assert.Equal( "null", logger.Tagged( null, null ) );
		var writer = new TestFileWriter();
		writer.Dispose();
		// The file writer upper-cases its tags, so "drm" and "Save" become "[DRM][SAVE]". This
		// still works after Dispose.
		Assert.Equal( "[DRM][SAVE] text", writer.Tagged( new[] { "drm", "Save" }, "text" ) );
	}

	[Fact]
	public void FileLoggerPutsTheLevelTagInFrontOnce()
	{
		Support.CaptureConsole( () => {
			EDULogger.LogError( "already tagged", "ERROR", "A" );
			EDULogger.LogWarning( "no tags" );
		} );
		string file = ReadShared( NewestFile( UnityEngine.Application.persistentDataPath, "GENERAL_*.log" ) );
		// "ERROR" is already a tag here, yet it appears once, ahead of "A", not doubled.
		Assert.Contains( "][ERROR][A] already tagged", file );
		Assert.Contains( "][WARNING] no tags", file );
	}

	[Fact]
	public void EachLoggerKindDecidesWhatItHandles()
	{
		// DefaultLogger accepts an empty tag list with false and refuses the ERROR tag with true.
		Assert.True( new DefaultLogger().CanHandle( new string[0], false ) );
		Assert.False( new DefaultLogger().CanHandle( new[] { "ERROR" }, true ) );
		var filtered = new SpyLogger( "A" );
		// A filtered logger accepts when any given tag is in its filter, whatever the position,
		// and refuses null tags.
		Assert.True( filtered.CanHandle( new[] { "B", "A" }, true ) );
		Assert.False( filtered.CanHandle( new[] { "B" }, false ) );
		Assert.False( filtered.CanHandle( null, false ) );
		// With no filter tags nothing is handled. Capturing keeps anything this prints out of the
		// test output.
		Support.CaptureConsole( () => Assert.False( new SpyLogger().CanHandle( new[] { "A" }, false ) ) );
	}
}
