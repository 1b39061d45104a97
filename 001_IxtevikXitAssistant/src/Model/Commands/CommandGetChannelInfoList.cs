/*
 * Requests the channel list from the collaboration service pipe with a 240-second timeout,
 * optionally narrowed to one broadcast type.
 */
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model.Commands.XML;

namespace Ixtevik.XitAssistant.Model.Commands
{
    sealed class CommandGetChannelInfoList : XmlCommand<GetChannelInfoList>
    {
        private const double COMMAND_TIMEOUT_SEC = 240.0;

        public CommandGetChannelInfoList() :
            this(BroadcastType.None)
        {
        }

        public CommandGetChannelInfoList(BroadcastType broadcastType) :
            base()
        {
            mCommandTimeoutSec = COMMAND_TIMEOUT_SEC;

            // None leaves BroadcastType null, so the Broadcast element is omitted and no filter is
            // sent.
            if (broadcastType != BroadcastType.None)
            {
                Value = new GetChannelInfoList()
                {
                    BroadcastType = broadcastType,
                };
            }
            else
            {
                Value = new GetChannelInfoList();
            }

            PipeTarget = PipeTargetType.CollaborationService;
        }
    }
}
