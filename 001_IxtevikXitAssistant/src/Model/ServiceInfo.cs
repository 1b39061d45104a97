/*
 * Describes one broadcast service by name, ID and broadcast type. ProgramInfoController filters
 * and matches on these fields, and OrderController lists the names in its prompt.
 */
using Ixtevik.XitAssistant.Common;

namespace Ixtevik.XitAssistant.Model
{
    /// <summary>
    /// サービス情報共通クラス
    /// </summary>
    public class ServiceInfo
    {
        /// <summary>
        /// サービス名
        /// </summary>
        public string ServiceName { get; set; } = string.Empty;

        public uint ServiceID { get; set; } = uint.MaxValue;
        public BroadcastType BroadcastType { get; set; }
    }
}
