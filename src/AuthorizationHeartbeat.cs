/*
 * Lists three outcomes a check can report: success, network failure, or rejection.
 */
namespace VoiceChangerNative
{
    public enum AuthorizationHeartbeat
    {
        Ok,
        NetworkFailure,
        Rejected
    }
}
