/*
 * Sends a bare stop-recording request to the app pipe, carrying only the common id and type
 * attributes.
 */
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model.Commands.XML;

namespace Ixtevik.XitAssistant.Model.Commands
{
    sealed class CommandStopRec : XmlCommand<StopRec>
    {
        public CommandStopRec() :
            base()
        {
            Value = new StopRec();
        }
    }
}
