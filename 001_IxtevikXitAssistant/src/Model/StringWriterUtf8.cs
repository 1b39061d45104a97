/*
 * A StringWriter whose Encoding property reports UTF-8 rather than UTF-16.
 */
using System.IO;
using System.Text;

namespace Ixtevik.XitAssistant.Model
{
    internal class StringWriterUtf8 : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
