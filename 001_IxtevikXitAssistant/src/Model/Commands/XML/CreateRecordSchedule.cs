/*
 * Shapes a recording reservation message: the request names one programme by broadcast code,
 * service id and event id, with the ids written as hexadecimal text.
 */
using System.Xml.Serialization;

namespace Ixtevik.XitAssistant.Model.Commands.XML
{
    /// <summary>
    /// EPG情報の形式
    /// .NET標準の変数型では取り表せないものがあるので、文字列型で対応
    /// </summary>
    public class EPGReservationInfo
    {
        /// <summary>
        /// Always "epg" when built through CreateRecordSchedule's reservation constructor.
        /// </summary>
        [XmlElement("class")]
        public string Class { get; set; }

        [XmlElement("arib")]
        public string BroadcastType { get; set; }

        /// <summary>
        /// 文字列型で16進数表記のサービスID
        /// </summary>
        [XmlElement("scheduledServiceID")]
        public string ServiceIDHex { get; set; }

        /// <summary>
        /// 文字列型で16進数表記のイベントID
        /// </summary>
        [XmlElement("scheduledEventID")]
        public string EventIDHex { get; set; }

        public EPGReservationInfo()
        {
        }
    }

    /// <summary>
    /// 録画予約のクラス
    /// Requestの場合は予約内容が、Responseの場合は結果が入る
    /// </summary>
    public class CreateRecordSchedule : Base
    {
        /// <summary>
        /// Used by XmlSerializer when reading the reply; it leaves EPGReservationInfo null.
        /// </summary>
        public CreateRecordSchedule()
        {
        }

        public CreateRecordSchedule(Common.BroadcastType broadcastType, uint serviceId, uint eventId)
        {
            string broadcastTypeStr = string.Empty;
            // These lower-case codes differ from the XML enum names: TD becomes "tb" here, not
            // "TR"; None or any other value leaves the code empty.
            switch (broadcastType)
            {
                case Common.BroadcastType.TD:
                    broadcastTypeStr = "tb";
                    break;
                case Common.BroadcastType.BS:
                    broadcastTypeStr = "bs";
                    break;
                case Common.BroadcastType.CS:
                    broadcastTypeStr = "cs";
                    break;
                default:
                    break;
            }
            // Ids are formatted as upper-case hex without prefix or padding: service 1024 gives
            // "400", and event 43981 gives "ABCD".
            EPGReservationInfo = new EPGReservationInfo()
            {
                Class = "epg",
                BroadcastType = broadcastTypeStr,
                ServiceIDHex = serviceId.ToString("X"),
                EventIDHex = eventId.ToString("X"),
            };
        }

        [XmlElement("item")]
        public EPGReservationInfo EPGReservationInfo { get; set; }
    }
}
