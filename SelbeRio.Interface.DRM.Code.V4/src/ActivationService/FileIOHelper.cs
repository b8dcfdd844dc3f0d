/*
 * Implements IFileIOHelper by handing each call straight to System.IO.File, so file access goes
 * through an interface that callers can replace.
 */
using SelbeRio.Common.Logging;
using SelbeRio.Interface.DRM.Code.V4.Fingerprint;
using System.IO;

namespace ActivationService
{
	[MustUseEDULogger]
	internal class FileIOHelper : IFileIOHelper
	{
		public byte[] ReadAllBytes( string path )
		{
			return File.ReadAllBytes( path );
		}

		public bool Exists( string path )
		{
			return File.Exists( path );
		}

		public void WriteAllBytes( string path, byte[] bytes )
		{
			File.WriteAllBytes( path, bytes );
		}
	}
}
