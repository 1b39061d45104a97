/*
 * An empty stop-recording request; XmlSerializer names its root element StopRec after the class.
 */
namespace Ixtevik.XitAssistant.Model.Commands.XML
{
    public class StopRec : Base
    {
        public StopRec()
        {
        }
    }
}
