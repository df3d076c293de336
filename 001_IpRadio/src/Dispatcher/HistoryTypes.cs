/*
 * Fixes numeric values for history kinds: Send and Recv pairs, their Msg and Tel variants, and
 * Record.
 */
namespace IpRadio.Dispatcher
{
    /// <summary>History types.</summary>
    public enum HistoryTypes
    {
        Send = 0,
        Recv = 1,
        SendMsg = 2,
        RecvMsg = 3,
        SendTel = 4,
        RecvTel = 5,
        Record = 6,
    }
}
