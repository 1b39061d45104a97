/*
 * Carries the request for the current programme and its reply, then turns the reply's text fields
 * into the model's programme record.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Ixtevik.XitAssistant.Model.Commands.XML
{
    /// <summary>
    /// 番組情報を取得する
    /// </summary>
    public class GetProgramInfo : Base
    {
        public GetProgramInfo()
        {
            // Sent as the Type element of every request built here.
            ProgramType = "Current";
        }

        [XmlElement("Type")]
        public string ProgramType { get; set; }

        [DefaultValue(null)]
        [XmlElement("ProgramInfo")]
        public ProgramInfo ProgramInfo { get; set; }

        public Model.ProgramInfo ModelProgramInfo
        {
            get
            {
                if (ProgramInfo == null)
                {
                    return null;
                }

                // Throws if the reply lacks ChannelInfo, or if ServiceID or EventID is not a
                // decimal number; the broadcast type stays as raw text, e.g. "BS", with no mapping
                // to the enum.
                return new Model.ProgramInfo
                {
                    broadcast_type = ProgramInfo.ChannelInfo.BroadcastType,
                    service_id = int.Parse(ProgramInfo.ChannelInfo.ServiceID),
                    event_id = uint.Parse(ProgramInfo.EventID),
                    name = ProgramInfo.EventName
                };
            }
        }
    }
}
