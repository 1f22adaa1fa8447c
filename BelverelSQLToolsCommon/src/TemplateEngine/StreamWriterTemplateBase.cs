using System.IO;

namespace Belverel.SQLTools.Common.TemplateEngine
{
    /// <summary>
    /// Base of the classes that the template compiler generates: WriteTemplate writes the
    /// template's text and values to Response.
    /// </summary>
    public abstract class StreamWriterTemplateBase
    {
        protected StreamWriter Response { get; private set; }

        protected abstract void WriteTemplate();

        /// <summary>
        /// Writes the template to the given writer.
        /// </summary>
        public void WriteTemplate(StreamWriter writer)
        {
            Response = writer;
            WriteTemplate();
            writer.Flush();
        }
    }
}
