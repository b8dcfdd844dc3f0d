using System.Threading;

namespace SelbeRio.Common.ThreadTracker
{
	/// <summary>
	/// Knows the engine's main thread: the thread that first asks, which is the game's start on
	/// the main thread.
	/// </summary>
	public static class UnityThreadTracker
	{
		private static readonly Thread MainThread;

		static UnityThreadTracker()
		{
			MainThread = Thread.CurrentThread;
		}

		public static bool IsMainThread()
		{
			return Thread.CurrentThread == MainThread;
		}
	}
}
