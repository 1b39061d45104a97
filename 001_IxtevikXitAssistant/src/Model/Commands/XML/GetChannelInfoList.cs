/*
 * Serves both as the channel list request, which may name one broadcast type, and as the reply
 * that holds the channel records; GetServiceList turns a reply into model service records.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace Ixtevik.XitAssistant.Model.Commands.XML
{
    /// <summary>
    /// 利用可能なチャンネルリストの取得要求
    /// </summary>
    public class GetChannelInfoList : Base
    {
        [DefaultValue(null)]
        [XmlElement("Broadcast")]
        public Common.BroadcastType? BroadcastType { get; set; }

        /// <summary>
        /// XmlSerializer reads this Specified property to decide whether to write Broadcast, so a
        /// null type leaves the element out instead of writing an empty one.
        /// </summary>
        [XmlIgnore()]
        [Browsable(false)]
        public bool BroadcastTypeSpecified => BroadcastType.HasValue;

        [DefaultValue(null)]
        [XmlElement("ChannelInfo")]
        public ChannelInfo[] ChannelInfos { get; set; }

        [XmlIgnore()]
        [Browsable(false)]
        public bool ChannelInfosSpecified => ChannelInfos != null;

        /// <summary>
        /// サービス情報のリストを更新する
        /// </summary>
        /// <param name="serviceList"></param>
        public void GetServiceList(ref List<ServiceInfo> serviceList)
        {
            // When the reply has no channels, the caller's list is left as passed; XitController
            // passes an empty list, so it then reports OK with no services. Otherwise the
            // reference is replaced by a new list with one entry per ChannelInfo, in order.
            if (ChannelInfos is not null)
            {
                IEnumerable<ServiceInfo> convertedList = ChannelInfos.Select(channel => channel.ConvertToServiceInfo());
                serviceList = convertedList.ToList();
            }
        }
    }
}
