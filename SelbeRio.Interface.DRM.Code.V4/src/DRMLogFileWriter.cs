#if !EDU_NODRM

using SelbeRio.Common.Logging;
using SelbeRio.Common.Logging.File;
using System;
using System.IO;
using System.Collections.Generic;

namespace SelbeRio.Interface.DRM.Code.V4
{
	/// <summary>
	/// LogFileWriter that handles DRM specific directories and file counts.
	/// </summary>
	public partial class DRMLogFileWriter : LogFileWriter
	{
		private readonly HashSet<string> handledTags;

		private readonly int maxLogFileCount;

		private string logFileFolderPath;

		private void setPathToLogFileFolder()
		{
			string rootPath = Path.GetPathRoot( Environment.SystemDirectory );
			if ( !String.IsNullOrWhiteSpace( rootPath ) ) {

				logFileFolderPath = Path.Combine( rootPath, "vendorapp", "debug" );
			}
		}

		private void setPathToLogFileFolderJustIncase()
		{
			string persistentDataPath = Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments );
			if ( !String.IsNullOrWhiteSpace( persistentDataPath ) ) {
				logFileFolderPath = Path.Combine( persistentDataPath, "vendorapp-debug" );
			}
		}

		public static DRMLogFileWriter Create( string packageName )
		{
			return new DRMLogFileWriter( packageName );
		}

		public override HashSet<string> HandledTags { get { return handledTags; } }
		protected override bool GuardFileCount { get { return true; } }
		protected override int MaxFileCount { get { return maxLogFileCount; } }
		protected override string FolderPath { get { return logFileFolderPath; } }
	}
}
#endif // #if !EDU_NODRM
