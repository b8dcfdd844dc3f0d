/*
 * Holds shared constant tag strings for labelling log messages consistently across callers.
 */
using UnityEngine;

namespace SelbeRio.Common.Logging
{
    public static class CommonTags
    {
        public const string DRM = "DRM";
        public const string FILE_TAG = "SAVE_FILE";
        public const string CRITICAL = "CRITICAL";
    }
}
