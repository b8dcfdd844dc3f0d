/*
 * Per-thread flag that DefaultLogger raises so its own Unity output isn't captured again.
 */
namespace SelbeRio.Common.Logging
{
    public static class CaptureGuard
    {
        [System.ThreadStatic] private static bool _IgnoreCapture;
        internal static bool IgnoreCapture { get => _IgnoreCapture; set => _IgnoreCapture = value; }
    }
}
