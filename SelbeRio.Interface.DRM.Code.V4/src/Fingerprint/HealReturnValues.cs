using System;

namespace SelbeRio.Interface.DRM.Code.V4.Fingerprint
{
    /// <summary>> Emitted by Heal in <see cref="T:SecureIdUtil" />
    /// </summary>
    [Flags]
    public enum HealReturnValues
    {
        SUCCESS = 0x0,

        /// <summary>
        /// General failure. Don't know what file is locked etc. Might be more useful
        /// to send a null task into the future for this one.
        /// </summary>
        FAIL = 0x1,
        FAIL_PRIMARY_WRITE_WARN = 0x4,
        FAIL_SECONDARY_WRITE_WARN = 0x8,
        FAIL_PRIMARY_DETECT_WARN = 0x10,
        FAIL_SECONDARY_DETECT_WARN = 0x20,

        /// <summary>
        /// These warnings mean invalid root found.
        /// </summary>
        FAIL_FINGERPRINT_PRIMARY_WRITE_WARN = 0x40,
        FAIL_FINGERPRINT_FALLBACK_WRITE_WARN = 0x80,
        FAIL_SYSTEM_DRIVE_DETECT = 0x100,
        FAIL_NO_ARGS = 0x200,
        FAIL_PROC_TIMEOUT = 0x400,

        /// <summary>
        /// The executable is missing, unzip action required.
        /// </summary>
        FAIL_HEAL_NOT_FOUND = 0x800
    }
}
