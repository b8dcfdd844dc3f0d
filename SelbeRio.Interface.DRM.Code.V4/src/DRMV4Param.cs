#if !EDU_NODRM

using System;
using SelbeRio.Interface.DRM.Common;
using UnityEngine;

namespace SelbeRio.Interface.DRM.Code.V4
{
	public class DRMV4Param
	{
		public readonly string SaveFolder;
		public readonly string PackageName;

		public DRMV4Param( string saveFolder, string packageName )
		{
			if ( String.IsNullOrWhiteSpace( saveFolder ) || String.IsNullOrWhiteSpace( packageName ) ) {
				throw new ArgumentException( "saveFolder cannot be empty" );
			}
			this.SaveFolder = saveFolder;
			this.PackageName = packageName;
		}
	}
}
#endif // #if !EDU_NODRM
