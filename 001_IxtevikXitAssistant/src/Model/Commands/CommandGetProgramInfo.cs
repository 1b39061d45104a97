/*
 * Requests data on the current programme from the app pipe, using the default 30-second timeout.
 */
using Ixtevik.XitAssistant.Common;
using Ixtevik.XitAssistant.Model.Commands.XML;

namespace Ixtevik.XitAssistant.Model.Commands
{
    sealed class CommandGetProgramInfo : XmlCommand<GetProgramInfo>
    {
        public CommandGetProgramInfo() :
            base()
        {
            Value = new GetProgramInfo();
        }
    }
}
