/*
 * Sends a bare start-recording request to the app pipe that carries only the common id and type
 * attributes.
 */
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model.Commands.XML;

namespace Ixtevik.XitAssistant.Model.Commands
{
    sealed class CommandStartDirectRec : XmlCommand<StartDirectRec>
    {
        public CommandStartDirectRec() :
            base()
        {
            Value = new StartDirectRec();
        }
    }
}
