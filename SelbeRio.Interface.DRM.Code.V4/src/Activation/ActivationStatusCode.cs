/*
 * Lists the outcome codes of an activation attempt, each with an explicit value starting at 1, not
 * 0, with jumps after 0xB and 0x36, so a new member added without a value takes the previous value
 * plus one.
 */
namespace SelbeRio.Interface.DRM.Code.V4.Activation
{
    public enum ActivationStatusCode
    {
        SUCCESS = 0x1,
        PARSE_FAIL = 0x2,
        ONLINE_VERIFY_FAIL = 0x3,
        AUTH_TYPE_NOT_SUPPORTED = 0x4,
        SQL_ERROR_1 = 0x5,
        SQL_ERROR_2 = 0x6,
        KEY_FAIL_UNKNOWN = 0x7,
        KEY_FAIL_OTHER_PACKAGE = 0x8,
        KEY_FAIL_NOT_FOUND = 0x9,
        KEY_FAIL_OTHER_DEVICE = 0xA,
        SQL_ERROR_3 = 0xB,
        INVALID_KEY = 0x36,
        INVALID_FINGERPRINT = 0x5F,
        INVALID_PACKAGE = 0x60,
        VERIFY_FAIL = 0x61,
        NETWORK_ERROR = 0x62,
        UNKNOWN_ERROR = 0x63,
    }
}
