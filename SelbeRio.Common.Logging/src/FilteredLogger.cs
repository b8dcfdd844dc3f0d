/*
 * Base for loggers that accept a log only when at least one of its tags is in HandledTags; whether
 * the log was captured from Unity makes no difference.
 */
using UnityEngine;

namespace SelbeRio.Common.Logging
{
    public abstract class FilteredLogger : AbstractLogger
    {
        public string[] HandledTags { get; set; }
        

        public FilteredLogger(string[] handledTags)
        {
            // Empty tags only raise an error; the logger is still built, and CanHandle then
            // rejects everything.
            if (handledTags == null || handledTags.Length == 0)
            {
                Debug.LogError($"You created a {nameof(FilteredLogger)} that can handle no tags!");
            }
            HandledTags = handledTags;
        }
        
        public override bool CanHandle(string[] tags, bool isCapture)
        {
            if (HandledTags == null || HandledTags.Length == 0) {
                return false;
            }
            if(tags == null || tags.Length == 0) {
                return false;
            }
            
            // Example: HandledTags {"DRM"} and tags {"UI","DRM"} match on the second tag, using
            // exact, case-sensitive string equality.
            foreach (var tag in tags) {
                if (System.Array.IndexOf(HandledTags, tag) >= 0) {
                    return true;
                }
            }

            return false;
        }
    }
}
