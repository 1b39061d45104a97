/*
 * Identifies a reserved program by service, event and broadcast type; both IDs start at
 * uint.MaxValue until they are assigned.
 */
using Ixtevik.XitAssistant.Common;

namespace Ixtevik.XitAssistant.Model
{
    /// <summary>
    /// 予約情報
    /// </summary>
    public class ReservationInfo
    {
        public uint ServiceID { get; set; } = uint.MaxValue;
        public uint EventID { get; set; } = uint.MaxValue;
        public BroadcastType BroadcastType { get; set; }
    }
}
