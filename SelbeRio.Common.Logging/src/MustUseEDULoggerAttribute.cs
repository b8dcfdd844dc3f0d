using System;

namespace SelbeRio.Common.Logging
{
    /// <summary>
    /// Indicates that the developer must use the EDULogger instead of the <see cref="UnityEngine.Debug"/> API,
    /// of logs will be lost.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Method,
        Inherited = true
    )]
    public class MustUseEDULoggerAttribute : Attribute
    {
        /// <summary>
        /// Marker only. Nothing shown enforces it. Inherited lets derived classes and overrides
        /// carry it too.
        /// </summary>
        public MustUseEDULoggerAttribute()
        {
        }
    }
}
