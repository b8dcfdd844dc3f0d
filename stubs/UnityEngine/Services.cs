// A stand-in for the Unity engine, not Unity itself: PlayerPrefs, JsonUtility, SystemInfo and Random.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
	/// <summary>Kept in PlayerPrefs.json under persistentDataPath, written at every change.</summary>
	public static class PlayerPrefs
	{
		private static readonly string FilePath = Path.Combine( Application.persistentDataPath, "PlayerPrefs.json" );
		private static readonly Dictionary<string, string> Values = System.IO.File.Exists( FilePath )
			? JsonConvert.DeserializeObject<Dictionary<string, string>>( System.IO.File.ReadAllText( FilePath ) )
			: new Dictionary<string, string>();

		public static void SetString( string key, string value )
		{
			lock ( Values ) {
				Values[key] = value;
				Save();
			}
		}

		public static string GetString( string key ) => GetString( key, "" );

		public static string GetString( string key, string defaultValue )
		{
			lock ( Values ) {
				return Values.TryGetValue( key, out var value ) ? value : defaultValue;
			}
		}

		public static bool HasKey( string key )
		{
			lock ( Values ) {
				return Values.ContainsKey( key );
			}
		}

		public static void DeleteKey( string key )
		{
			lock ( Values ) {
				Values.Remove( key );
				Save();
			}
		}

		public static void Save()
		{
			lock ( Values ) {
				System.IO.File.WriteAllText( FilePath, JsonConvert.SerializeObject( Values ) );
			}
		}
	}

	public static class JsonUtility
	{
		/// <summary>As Unity: public fields (not readonly), enums as numbers, no properties.</summary>
		public static string ToJson( object obj )
		{
			return JsonConvert.SerializeObject( obj, new JsonSerializerSettings { ContractResolver = new FieldsOnly() } );
		}

		private class FieldsOnly : DefaultContractResolver
		{
			protected override List<MemberInfo> GetSerializableMembers( Type objectType )
			{
				// This takes public fields only, so private fields marked [SerializeField] are
				// left out, unlike Unity's JsonUtility, which writes them.
				return objectType.GetFields( BindingFlags.Instance | BindingFlags.Public ).Where( f => !f.IsInitOnly ).Cast<MemberInfo>().ToList();
			}
		}
	}

	public static class SystemInfo
	{
		public static string deviceUniqueIdentifier => System.IO.File.Exists( "/etc/machine-id" )
			? System.IO.File.ReadAllText( "/etc/machine-id" ).Trim() : Environment.MachineName;
	}

	public static class Random
	{
		private static readonly System.Random Source = new System.Random();

		/// <summary>From min, up to max less one.</summary>
		public static int Range( int minInclusive, int maxExclusive ) => Source.Next( minInclusive, maxExclusive );
	}
}
