/*
 * An empty class with only a parameterless constructor; it holds no state or behaviour.
 */
using SelbeRio.Common.Logging;

namespace SelbeRio.Interface.DRM.Code.V4
{
	public class TestHelper
	{
		public TestHelper()
		{
		}
	}
}
