/*
 * Outcome codes: success, an unspecified error, or cancellation.
 */
namespace LanraRia {
    public enum RESULT_CODE {
        RESULT_OK = 0,
        RESULT_UNKNOWN_ERROR = 1,
        RESULT_ABORTED = 2,
    }
}
