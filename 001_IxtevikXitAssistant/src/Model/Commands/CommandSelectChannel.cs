/*
 * Builds a request to select a channel; the broadcast type is written by its XML name, e.g. TD as
 * "TR", and the service id in decimal.
 */
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model.Commands.XML;

namespace Ixtevik.XitAssistant.Model.Commands
{
    sealed class CommandSelectChannel : XmlCommand<SelectChannel>
    {
        public CommandSelectChannel(BroadcastType broadcastType, uint serviceId) :
            base()
        {
            Value = new SelectChannel()
            {
                BroadcastType = broadcastType,
                ServiceID = serviceId,
            };
        }
    }
}
