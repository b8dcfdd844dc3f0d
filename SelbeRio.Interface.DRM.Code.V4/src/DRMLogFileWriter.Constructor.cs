#if !EDU_NODRM

using SelbeRio.Common.Logging;
using System;
using System.Collections.Generic;

namespace SelbeRio.Interface.DRM.Code.V4
{
	public partial class DRMLogFileWriter
	{
		/// <summary>
		/// Writes DRM-tagged logs to (package name)_(date).log in the system volume's debug folder,
		/// else in the documents folder; keeps the last five files.
		/// </summary>
		private DRMLogFileWriter( string packageName ) : base( packageName )
		{
			handledTags = new HashSet<string> { CommonTags.DRM };
			maxLogFileCount = 5;
			try {
				setPathToLogFileFolder();
			} catch ( ArgumentException ) {
				// no system directory on this platform
			}
			if ( String.IsNullOrWhiteSpace( logFileFolderPath ) ) {
				setPathToLogFileFolderJustIncase();
			}
			CreateFile();
		}
	}
}
#endif // #if !EDU_NODRM
