// A stand-in for the Unity engine, not Unity itself: Debug, Application, Object, GameObject,
// MonoBehaviour with coroutines, and the frame loop that the host program runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
	public enum LogType { Error, Assert, Warning, Log, Exception }

	public enum HideFlags { None = 0, HideAndDontSave = 61 }

	public static class Debug
	{
		public static void Log( object message ) => Write( message, LogType.Log );
		public static void Log( object message, Object context ) => Write( message, LogType.Log );
		public static void LogWarning( object message ) => Write( message, LogType.Warning );
		public static void LogWarning( object message, Object context ) => Write( message, LogType.Warning );
		public static void LogError( object message ) => Write( message, LogType.Error );
		public static void LogError( object message, Object context ) => Write( message, LogType.Error );
		public static void LogException( Exception exception ) => Write( exception, LogType.Exception );
		public static void LogException( Exception exception, Object context ) => Write( exception, LogType.Exception );

		private static void Write( object message, LogType type )
		{
			var exception = message as Exception;
			string condition = exception != null ? exception.GetType().Name + ": " + exception.Message : ( message ?? "Null" ).ToString();
			string stackTrace = exception != null ? exception.StackTrace ?? "" : Environment.StackTrace;
			Console.Out.WriteLine( type == LogType.Log ? condition : type + ": " + condition );
			Application.RaiseLogMessage( condition, stackTrace, type );
		}
	}

	public static class Application
	{
		public delegate void LogCallback( string condition, string stackTrace, LogType type );

		public static event LogCallback logMessageReceivedThreaded;
		public static event Action quitting;

		/// <summary>UNITY_PERSISTENT_DATA_PATH, else ~/.config/unity3d/(program name), as the player on Linux.</summary>
		public static string persistentDataPath { get; } = Folder( "UNITY_PERSISTENT_DATA_PATH",
			Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "unity3d", ProgramName ) );

		/// <summary>UNITY_DATA_PATH, else (program folder)/(program name)_Data, as the player.</summary>
		public static string dataPath { get; } = Folder( "UNITY_DATA_PATH",
			Path.Combine( AppDomain.CurrentDomain.BaseDirectory, ProgramName + "_Data" ) );

		private static string ProgramName => Assembly.GetEntryAssembly()?.GetName().Name ?? "Unity";

		private static string Folder( string variable, string fallback )
		{
			string path = Environment.GetEnvironmentVariable( variable );
			path = Path.GetFullPath( String.IsNullOrEmpty( path ) ? fallback : path );
			Directory.CreateDirectory( path );
			return path;
		}

		internal static void RaiseLogMessage( string condition, string stackTrace, LogType type )
		{
			logMessageReceivedThreaded?.Invoke( condition, stackTrace, type );
		}

		public static void Quit()
		{
			quitting?.Invoke();
		}
	}

	public class Object
	{
		public HideFlags hideFlags { get; set; }

		public static void DontDestroyOnLoad( Object target )
		{
		}
	}

	public class GameObject : Object
	{
		public string name;

		public GameObject( string name )
		{
			this.name = name;
		}

		/// <summary>Creates the component on this object and calls its Awake, as Unity does.</summary>
		public T AddComponent<T>() where T : Component
		{
			var component = (T)Activator.CreateInstance( typeof( T ), true );
			component.gameObject = this;
			typeof( T ).GetMethod( "Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic )?.Invoke( component, null );
			return component;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
		/// <summary>Runs the routine up to its first yield now, then a step each frame.</summary>
		public Coroutine StartCoroutine( IEnumerator routine )
		{
			var coroutine = new Coroutine( routine );
			coroutine.Step();
			if ( !coroutine.Done ) {
				EngineLoop.Running.Add( coroutine );
			}
			return coroutine;
		}
	}

	public class YieldInstruction
	{
	}

	public class WaitForSeconds : YieldInstruction
	{
		internal readonly float Seconds;

		public WaitForSeconds( float seconds )
		{
			Seconds = seconds;
		}
	}

	public class AsyncOperation : YieldInstruction
	{
		public virtual bool isDone { get; }
	}

	public sealed class Coroutine : YieldInstruction
	{
		private readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
		private Func<bool> Waiting;

		internal bool Done => Routines.Count == 0;

		internal Coroutine( IEnumerator routine )
		{
			Routines.Push( routine );
		}

		/// <summary>Runs until the routine yields something to wait for: null waits a frame, a nested
		/// IEnumerator runs inside this one.</summary>
		internal void Step()
		{
			if ( Waiting != null && !Waiting() ) {
				return;
			}
			Waiting = null;
			while ( Routines.Count > 0 ) {
				var routine = Routines.Peek();
				bool more;
				try {
					more = routine.MoveNext();
				} catch ( Exception e ) {
					// As Unity: the exception is logged and ends this coroutine only.
					Routines.Clear();
					Debug.LogException( e );
					return;
				}
				if ( !more ) {
					Routines.Pop();
					continue;
				}
				switch ( routine.Current ) {
				case IEnumerator nested:
					Routines.Push( nested );
					continue;
				case WaitForSeconds wait:
					var clock = Stopwatch.StartNew();
					Waiting = () => clock.Elapsed.TotalSeconds >= wait.Seconds;
					return;
				case AsyncOperation operation:
					Waiting = () => operation.isDone;
					return;
				case Coroutine other:
					Waiting = () => other.Done;
					return;
				default:
					return;
				}
			}
		}
	}

	/// <summary>The host's frame loop: Unity runs it itself; a program that plays the engine's part
	/// calls RunFrame on its main thread.</summary>
	public static class EngineLoop
	{
		internal static readonly List<Coroutine> Running = new List<Coroutine>();

		public static void RunFrame()
		{
			foreach ( var coroutine in Running.ToArray() ) {
				coroutine.Step();
				if ( coroutine.Done ) {
					Running.Remove( coroutine );
				}
			}
		}
	}
}
