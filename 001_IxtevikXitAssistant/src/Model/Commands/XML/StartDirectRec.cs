/*
 * An empty request whose meaning comes from its root element name, carrying only the inherited
 * attributes.
 */
namespace Ixtevik.XitAssistant.Model.Commands.XML
{
    public class StartDirectRec : Base
    {
        public StartDirectRec()
        {
        }
    }
}
