/*
 * Tests TemplateCompiler on templates written to a temporary file. Write compiles the file, runs
 * WriteTemplate into memory and returns the text. A missing file or an unknown base class must
 * give null. Line endings are normalised before each comparison, so the checks pass whether the
 * output uses \r\n or \n.
 */
using System;
using System.IO;
using Belverel.SQLTools.Compiler;
using Xunit;

namespace Belverel.SQLTools.Tests
{
    public class CompilerTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the empty file right away, and Dispose deletes it after each
        /// test.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(file);
        }

        private string Write(string template)
        {
            File.WriteAllText(file, template);
            var compiled = TemplateCompiler.CompileTemplate(file);
            Assert.NotNull(compiled);
            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream))
            {
                compiled.WriteTemplate(writer);
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        [Fact]
        public void CompilesATemplateWithCodeValuesScriptsEscapedTextAndAWarning()
        {
            // The template uses directives, script blocks that declare a field and a method, a
            // loop in code blocks, expression blocks, and literal text with quotes, a tab and a
            // backslash. The unused local in Warns causes a compiler warning, which must not stop
            // compilation.
            var output = Write(
                "<%@ Reference Assembly=\"Belverel.SQLTools.Common\" %>\n" +
                "<%@ Import Namespace=\"Belverel.SQLTools.Common\" %>\n" +
                "<%@ Inherits=\"Belverel.SQLTools.Common.TemplateEngine.StreamWriterTemplateBase\" %>\n" +
                "<script>string Table = \"orders\";</script>--\n<script>int Warns() { int unused = 0; return 1; }</script>" +
                "<% for (int i = 1; i <= 2; i++) { %>select \"<%= Table %>\"\t<%= i %>; -- C:\\dir\n<% } %>");

            // Directive lines and their newlines produce no output, so the text starts with the --
            // between the two scripts. Trimming and adding one newline ignores how many newlines
            // end the output.
            Assert.Equal("--\nselect \"orders\"\t1; -- C:\\dir\nselect \"orders\"\t2; -- C:\\dir\n", output.Replace("\r", "").TrimEnd('\n') + "\n");
        }

        [Fact]
        public void CompilesAVisualBasicTemplate()
        {
            var output = Write(
                "<%@ Language=\"VB.NET\" %>\n" +
                "<%@ Reference Assembly=\"Belverel.SQLTools.Common\" %>\n" +
                "<%@ Import Namespace=\"Belverel.SQLTools.Common\" %>\n" +
                "<%@ Inherits=\"Belverel.SQLTools.Common.TemplateEngine.StreamWriterTemplateBase\" %>\n" +
                "<% For i As Integer = 1 To 2 %>line <%= i %>\n<% Next %>");

            Assert.Equal("line 1\nline 2\n", output.Replace("\r", "").TrimEnd('\n') + "\n");
        }

        [Fact]
        public void AMissingOrBrokenTemplateGivesNull()
        {
            // A path that does not exist gives null, not an exception.
            Assert.Null(TemplateCompiler.CompileTemplate(file + ".missing"));
            File.WriteAllText(file, "<%@ Inherits=\"No.Such.Base\" %>\nx");
            // An Inherits naming a type that cannot be found also gives null.
            Assert.Null(TemplateCompiler.CompileTemplate(file));
        }
    }
}
