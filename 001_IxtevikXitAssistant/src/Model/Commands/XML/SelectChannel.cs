/*
 * Holds the broadcast type and service id of the channel to select as public fields, which
 * XmlSerializer writes as the Broadcast and ServiceID elements.
 */
using System.Xml.Serialization;
using Ixtevik.XitAssistant.Common;

namespace Ixtevik.XitAssistant.Model.Commands.XML
{
    /// <summary>
    /// チャンネル選択リクエストコマンド
    /// </summary>
    public class SelectChannel : Base
    {
        public SelectChannel() : base()
        {
        }

        [XmlElement("Broadcast")]
        public BroadcastType BroadcastType;

        [XmlElement("ServiceID")]
        public uint ServiceID;
    }
}
