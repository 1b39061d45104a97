/*
 * Defines the XML shapes shared by all pipe messages: the envelope with id, type and result, plus
 * the channel and programme records nested inside replies. XmlCommand<T>.Execute fills CommandId
 * and Type on the outgoing object and matches replies by those same attributes. ChannelInfo
 * converts a received channel into the model's service record.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Ixtevik.XitAssistant.Model.Commands.XML
{
    public class Base
    {
        /// <summary>
        /// These are the values written to, and compared against, the type attribute; Execute
        /// accepts a reply only when it reads "response".
        /// </summary>
        public static readonly string Type_Request = "request";
        public static readonly string Type_Response = "response";

        /// <summary>
        /// Process-wide counter behind GenerateCommandId, starting at 1.
        /// </summary>
        private static int StaticCommandId = 1;

        /// <summary>
        /// リクエストのID
        /// </summary>
        [XmlAttribute("commandId")]
        public string CommandId { get; set; }

        /// <summary>
        /// リクエストか、レスポンスか
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// リクエストの処理結果
        /// </summary>
        [DefaultValue(0)]
        [XmlElement("Result")]
        public int Result { get; set; }

        /// <summary>
        /// CommandIdを生成する
        /// </summary>
        /// <returns></returns>
        public static string GenerateCommandId()
        {
            // Returns the current counter as decimal text and then advances it, so successive
            // calls give "1", "2", "3"; Execute relies on these ids to pick out its own reply.
            var id = StaticCommandId;
            StaticCommandId++;
            return $"{id}";
        }
    }

    /// <summary>
    /// チャンネル情報
    /// </summary>
    public class ChannelInfo
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to build instances while reading
        /// replies.
        /// </summary>
        public ChannelInfo()
        {
        }

        [XmlElement("Broadcast")]
        public string BroadcastType { get; set; }

        [XmlElement("ServiceID")]
        public string ServiceID { get; set; }

        [XmlElement("ServiceType")]
        public string ServiceType { get; set; }

        [XmlElement("ServiceName")]
        public string ServiceName { get; set; }

        /// <summary>
        /// The XML element DigitalNumber maps to this property; every field here stays text as
        /// received.
        /// </summary>
        [XmlElement("DigitalNumber")]
        public string ThreeDigitNumber { get; set; }

        [XmlElement("RemoteControlNumber")]
        public string RemoteControlNumber { get; set; }

        [XmlElement("LogoBitmap")]
        public string LogoBitmap { get; set; }

        /// <summary>
        /// チャンネル情報をModelのサービス情報に変換する
        /// </summary>
        /// <returns></returns>
        public Model.ServiceInfo ConvertToServiceInfo()
        {
            ServiceInfo serviceInfo = new ServiceInfo();
            // Maps the XML broadcast codes to the enum: "TR" to TD, "BS" and "CS" to their own
            // members, and anything else, including null, to None.
            switch (BroadcastType)
            {
                case "TR":  // テレビ
                    serviceInfo.BroadcastType = Common.BroadcastType.TD;
                    break;
                case "BS":  // BS
                    serviceInfo.BroadcastType = Common.BroadcastType.BS;
                    break;
                case "CS":  // CS
                    serviceInfo.BroadcastType = Common.BroadcastType.CS;
                    break;
                default: //  不明
                    serviceInfo.BroadcastType = Common.BroadcastType.None;
                    break;
            }

            // Only the name, id and broadcast type are carried over; the number, service type and
            // logo are not.
            serviceInfo.ServiceName = ServiceName;
            // ServiceID must be decimal text: "101" becomes 101, while null, non-digits or values
            // above uint.MaxValue throw and fail the whole list conversion.
            serviceInfo.ServiceID = uint.Parse(ServiceID);
            return serviceInfo;
        }
    }

    /// <summary>
    /// 番組情報
    /// </summary>
    public class ProgramInfo
    {
        /// <summary>
        /// Holds the programme data nested in GetProgramInfo replies; all values stay text until
        /// GetProgramInfo.ModelProgramInfo parses them.
        /// </summary>
        public ProgramInfo()
        {
        }

        [XmlElement("ChannelInfo")]
        public ChannelInfo ChannelInfo { get; set; }

        [XmlElement("ProgramID")]
        public string ProgramID { get; set; }

        [XmlElement("EventID")]
        public string EventID { get; set; }

        [XmlElement("StartTime")]
        public string StartTime { get; set; }

        [XmlElement("EndTime")]
        public string EndTime { get; set; }

        [XmlElement("FreeCAMode")]
        public string FreeCAMode { get; set; }

        [XmlElement("Genre")]
        public string Genre { get; set; }

        [XmlElement("EventName")]
        public string EventName { get; set; }

        [XmlElement("EventDescription")]
        public string EventDescription { get; set; }
    }
}
