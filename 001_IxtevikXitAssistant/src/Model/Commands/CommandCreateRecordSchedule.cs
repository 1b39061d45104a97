/*
 * Builds a recording reservation request for one programme from its broadcast type, service id and
 * event id; the inherited Execute sends it to the app pipe.
 */
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model.Commands.XML;

namespace Ixtevik.XitAssistant.Model.Commands
{
    sealed class CommandCreateRecordSchedule : XmlCommand<CreateRecordSchedule>
    {
        public CommandCreateRecordSchedule(BroadcastType broadcastType, uint serviceId, uint eventId) :
            base()
        {
            Value = new CreateRecordSchedule(broadcastType, serviceId, eventId);
        }
    }
}
