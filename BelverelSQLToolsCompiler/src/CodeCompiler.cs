using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Belverel.SQLTools.Common;

namespace Belverel.SQLTools.Compiler
{
    /// <summary>
    /// An compiler engine of sorts..
    /// </summary>
    public class CodeCompiler
    {
        /// <summary>
        /// Matches a whole &lt;%@ ... %&gt; directive; ParseDirectives feeds it one line at a time,
        /// so a directive has to open and close on a single line.
        /// </summary>
        private static readonly Regex directiveRegEx = new Regex(@"<%@(.+)%>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Each attribute regex captures a quoted value made only of word characters, dots,
        /// underscores, '#' and square brackets; a value with any other character does not match
        /// and is ignored.
        /// </summary>
        private static readonly Regex importsRegEx = new Regex(@"Import Namespace=""([].[_#\w]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex referenceRegEx = new Regex(@"Reference Assembly=""([].[_#\w]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex languageRegEx = new Regex(@"Language=""([].[_#\w]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex inheritsRegEx = new Regex(@"Inherits=""([].[_#\w]*)""", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Null or empty means the generated class gets no base-class clause.
        /// </summary>
        private string inherits;
        public string Inherits
        {
            get { return inherits; }
            set { inherits = value; }
        }

        /// <summary>
        /// Used both as the namespace of the generated source and by CreateInstance to find the
        /// type again.
        /// </summary>
        private string defaultNamespace;
        public string DefaultNamespace
        {
            get { return defaultNamespace; }
            set { defaultNamespace = value; }
        }

        /// <summary>
        /// Must stay unchanged between GenerateClass and CreateInstance, or the type lookup by full
        /// name finds nothing.
        /// </summary>
        private string className;
        public string ClassName
        {
            get { return className; }
            set { className = value; }
        }

        private string language;
        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        /// <summary>
        /// Holds bare assembly names; CompileClass appends ".dll" to each, so entries must not
        /// carry the extension.
        /// </summary>
        private List<string> referencedAssemblies = new List<string>();
        public List<string> ReferencedAssemblies
        {
            get { return referencedAssemblies; }
            set { referencedAssemblies = value; }
        }

        private List<string> importNamespaces = new List<string>();
        public List<string> ImportNamespaces
        {
            get { return importNamespaces; }
            set { importNamespaces = value; }
        }

        /// <summary>
        /// Sets C# as the default language and references and imports System; directives or
        /// LoadDefaultDirectives add to these lists later.
        /// </summary>
        public CodeCompiler()
        {
            language = "C#";
            defaultNamespace = "CodeCompiler";
            // The GUID hash is formatted as eight hex digits, giving names like
            // AutoClass_1A2B3C4D, so separate instances get distinct class names.
            className = string.Format("AutoClass_{0}", Guid.NewGuid().GetHashCode().ToString("X8"));
            referencedAssemblies.Add("System");
            importNamespaces.Add("System");
        }

        /// <summary>
        /// Generates the class.
        /// </summary>
        /// <param name="templateFileName">Name of the template file.</param>
        public string GenerateClass(string templateFileName)
        {
            string code;

            // The reader is disposed as soon as the template text has been turned into source.
            using (StreamReader sr = File.OpenText(templateFileName))
            {
                code = GenerateClass(sr);
            }

            return code;
        }

        /// <summary>
        /// Generates the class.
        /// </summary>
        /// <param name="sr">The sr.</param>
        public string GenerateClass(StreamReader sr)
        {
            // Directives must be parsed before a generator is chosen, since a Language directive
            // can change Language.
            string templateText = ParseDirectives(sr);

            DefaultCodeCompiler compiler = CodeCompilerFactory();
            if (compiler != null)
            {
                return compiler.GenerateClass(this, templateText);
            }
            // Null means Language held something other than C# or VB.NET.
            return null;
        }

        /// <summary>
        /// Compiles the class.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="results">The results.</param>
        public Assembly CompileClass(string code, StringBuilder results)
        {
            DefaultCodeCompiler compiler = CodeCompilerFactory();
            if (compiler != null)
            {
                CompilerParameters parameters = new CompilerParameters();
                parameters.GenerateExecutable = false;
                // The assembly is built in memory only, with no file on disk, and the caller uses
                // it through the returned Assembly.
                parameters.GenerateInMemory = true;
                // Adds the folder of this assembly as a library path, so bare names such as
                // "Belverel.SQLTools.Common.dll" resolve next to the tool.
                parameters.CompilerOptions = compiler.CompilerOptions();
                foreach (string assemb in ReferencedAssemblies)
                {
                    // For example, the default "Belverel.SQLTools.Common" becomes
                    // "Belverel.SQLTools.Common.dll".
                    parameters.ReferencedAssemblies.Add(assemb + ".dll");
                }

                // The code is compiled as a single source unit.
                CompilerResults cr = compiler.Compiler().CompileAssemblyFromSource(parameters, new string[] { code });

                // Raw compiler output comes first, then one line per error or warning; each line
                // ends with a space and CRLF.
                foreach (string line in cr.Output)
                {
                    results.AppendFormat("{0} \r\n", line);
                }

                foreach (CompilerError error in cr.Errors)
                {
                    results.AppendFormat("{0} \r\n", error.ErrorText);
                }

                // Warnings also arrive in Errors; only a real error makes this return null.
                if (!cr.Errors.HasErrors)
                {
                    // The caller's StringBuilder is appended to and never cleared, so it can
                    // collect output from several builds.
                    results.Append("Build Completed Sucessfully.\r\n");
                    return cr.CompiledAssembly;
                }
            }
            // Reached both for an unsupported language and for a failed build; the StringBuilder
            // tells the two apart.
            return null;
        }

        /// <summary>
        /// Creates the instance.
        /// </summary>
        /// <param name="theAssembly">The assembly.</param>
        public object CreateInstance(Assembly theAssembly)
        {
            return theAssembly.CreateInstance(string.Format("{0}.{1}", DefaultNamespace, ClassName));
        }

        /// <summary>
        /// Returns a new generator on each call; any language other than C# or VB.NET falls through
        /// to null.
        /// </summary>
        private DefaultCodeCompiler CodeCompilerFactory()
        {
            DefaultCodeCompiler compiler = null;
            switch (Language.ToUpper())
            {
                case "C#":
                    compiler = new CSharpCodeCompiler();
                    break;
                case "VB.NET":
                    compiler = new VBNetCodeCompiler();
                    break;
            }
            return compiler;
        }

        /// <summary>
        /// Copies the template into memory, leaving out every line that holds a directive. The
        /// whole directive line is dropped, including any other text on it, while all other lines
        /// are kept, blank ones too, with the reader's line breaks normalised.
        /// </summary>
        private string ParseDirectives(StreamReader sr)
        {
            int directiveCount = 0;
            using (MemoryStream writerStream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(writerStream))
                {
                    string input = string.Empty;
                    //Read lines until we dont have any left..
                    while ((input = sr.ReadLine()) != null)
                    {
                        // Blank lines are still written so that the template keeps its line
                        // layout.
                        if (!string.IsNullOrEmpty(input))
                        {
                            if (directiveRegEx.Match(input).Success)
                            {
                                // A line is matched only once, and ProcessDirectives takes just
                                // one Import or Reference from it, so several of those on one line
                                // would lose all but the first.
                                ProcessDirectives(input);
                                directiveCount++;
                            }
                            else
                            {
                                writer.WriteLine(input);
                            }
                        }
                        else
                        {
                            writer.WriteLine();
                        }
                    }
                    // Flushing before the seek makes sure all buffered text has reached the memory
                    // stream before it is read back.
                    writer.Flush();

                    writerStream.Seek(0, SeekOrigin.Begin);

                    // A single directive of any kind suppresses every default, so such a template
                    // must declare its own references, imports and base class.
                    if (directiveCount == 0)
                    {
                        LoadDefaultDirectives();
                    }

                    // Reads the filtered text back from the start of the stream; this is what the
                    // generator parses.
                    using (StreamReader reader = new StreamReader(writerStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the default directives.
        /// </summary>
        protected virtual void LoadDefaultDirectives()
        {
            //Add Default References..
            ReferencedAssemblies.Add("Belverel.SQLTools.Common");
            // These names are also added to ReferencedAssemblies on top of "System", so the list
            // ends up with five entries by default.
            ReferencedAssemblies.Add("Belverel.SQLTools.MsSql");
            ReferencedAssemblies.Add("Belverel.SQLTools.MsAccess");
            ReferencedAssemblies.Add("Belverel.SQLTools.MySql");

            //Add Default Imports
            ImportNamespaces.Add("System.IO");
            // These become using or Imports lines at the top of the generated source.
            ImportNamespaces.Add("Belverel.SQLTools.Common");
            ImportNamespaces.Add("Belverel.SQLTools.MsSql");
            ImportNamespaces.Add("Belverel.SQLTools.MsAccess");
            ImportNamespaces.Add("Belverel.SQLTools.MySql");
            // The default base class, which the generated WriteTemplate override and the
            // Response.Write calls rely on.
            Inherits = "Belverel.SQLTools.Common.TemplateEngine.StreamWriterTemplateBase";
        }

        /// <summary>
        /// Takes one setting from a directive line. Import and Reference return as soon as they
        /// match, while Inherits falls through, so one line can set both Inherits and Language.
        /// </summary>
        private void ProcessDirectives(string line)
        {
            Match m = importsRegEx.Match(line);
            if (m.Success)
            {
                ImportNamespaces.Add(m.Result("$1"));
                return;
            }

            m = referenceRegEx.Match(line);
            if (m.Success)
            {
                ReferencedAssemblies.Add(m.Result("$1"));
                return;
            }

            m = inheritsRegEx.Match(line);
            if (m.Success)
            {
                // Replaces any earlier Inherits, so the last such directive in the template wins.
                Inherits = m.Result("$1");
            }

            m = languageRegEx.Match(line);
            if (m.Success)
            {
                Language = m.Result("$1").ToUpper();
            }
        }
    }

    /// <summary>
    /// Writes the source as C#: tab-indented statements ending in semicolons, with braces for the
    /// namespace, class and method.
    /// </summary>
    internal class CSharpCodeCompiler : DefaultCodeCompiler
    {
        /// <summary>
        /// The generated code calls Write on a member of this name, so the inherited class has to
        /// supply it.
        /// </summary>
        private const string WRITER = "Response";

        public override CodeDomProvider Compiler()
        {
            return new Microsoft.CSharp.CSharpCodeProvider();
        }

        public override string CompilerOptions()
        {
            return string.Format("/lib:\"{0}\"", System.IO.Path.GetDirectoryName(GetType().Assembly.Location));
        }

        protected override void WriteCode(StreamWriter writer, string codeText)
        {
            // Code from <% %> blocks and <script> tags is pasted verbatim, so it must already be
            // valid C#.
            writer.WriteLine("\t\t\t{0}", codeText);
        }

        protected override void WriteVariable(StreamWriter writer, string variableText)
        {
            writer.WriteLine("\t\t\t{0}.Write({1});", WRITER, variableText);
        }

        // C# reads a backslash in a quoted literal as an escape, so it is doubled first.
        protected override string EscapeLine(string line)
        {
            return base.EscapeLine(line.Replace(@"\", @"\\"));
        }

        protected override void WriteLiteral(StreamWriter writer, string literalText)
        {
            writer.WriteLine("\t\t\t{0}.Write({1});", WRITER, literalText);
        }

        protected override void WriteMethodStart(CodeCompiler codeCompiler, StreamWriter writer)
        {
            // The override keyword means the generated class only compiles when Inherits names a
            // base class with a matching virtual WriteTemplate.
            writer.WriteLine("\t\tprotected override void WriteTemplate() {");
        }

        protected override void WriteMethodEnd(StreamWriter writer)
        {
            writer.WriteLine("\t\t}");
        }

        protected override void WriteNamespaceEnd(StreamWriter writer)
        {
            writer.WriteLine("}");
        }

        protected override void WriteClassEnd(StreamWriter writer)
        {
            writer.WriteLine("\t}");
        }

        protected override void WriteClassStart(CodeCompiler codeCompiler, StreamWriter writer)
        {
            // Writes, for example, "public class AutoClass_1A2B3C4D : Base {" on a single line.
            writer.Write("\tpublic class {0} ", codeCompiler.ClassName);
            if (!string.IsNullOrEmpty(codeCompiler.Inherits))
            {
                writer.Write(": {0} ", codeCompiler.Inherits);
            }
            writer.WriteLine("{");
        }

        protected override void WriteNamespaceStart(CodeCompiler codeCompiler, StreamWriter writer)
        {
            // The doubled brace in the format string writes one literal '{'.
            writer.WriteLine("namespace {0} {{", codeCompiler.DefaultNamespace);
        }

        protected override void WriteImport(StreamWriter writer, string import)
        {
            writer.WriteLine("using {0};", import);
        }
    }

    /// <summary>
    /// Writes the source as Visual Basic: blocks close with End statements and lines have no
    /// semicolons.
    /// </summary>
    internal class VBNetCodeCompiler : DefaultCodeCompiler
    {
        private const string WRITER = "Response";

        public override CodeDomProvider Compiler()
        {
            return new Microsoft.VisualBasic.VBCodeProvider();
        }

        public override string CompilerOptions()
        {
            // The VB compiler spells the library search-path switch as /libpath rather than /lib.
            return string.Format("/libpath:\"{0}\"", System.IO.Path.GetDirectoryName(GetType().Assembly.Location));
        }

        protected override void WriteCode(StreamWriter writer, string codeText)
        {
            writer.WriteLine("\t\t\t{0}", codeText);
        }

        protected override void WriteVariable(StreamWriter writer, string variableText)
        {
            // Backslashes are left alone here, since VB string literals do not treat them as
            // escapes.
            writer.WriteLine("\t\t\t{0}.Write({1})", WRITER, variableText);
        }

        protected override void WriteLiteral(StreamWriter writer, string literalText)
        {
            writer.WriteLine("\t\t\t{0}.Write({1})", WRITER, literalText);
        }

        protected override void WriteMethodStart(CodeCompiler codeCompiler, StreamWriter writer)
        {
            writer.WriteLine("\t\tProtected Overrides Sub WriteTemplate()");
        }

        protected override void WriteMethodEnd(StreamWriter writer)
        {
            writer.WriteLine("\t\tEnd Sub");
        }

        protected override void WriteNamespaceEnd(StreamWriter writer)
        {
            writer.WriteLine("End Namespace");
        }

        protected override void WriteClassEnd(StreamWriter writer)
        {
            writer.WriteLine("\tEnd Class");
        }

        protected override void WriteClassStart(CodeCompiler codeCompiler, StreamWriter writer)
        {
            // VB needs Inherits as a separate statement inside the class, so it is written on its
            // own line.
            writer.WriteLine("\tPublic Class {0}", codeCompiler.ClassName);
            if (!string.IsNullOrEmpty(codeCompiler.Inherits))
            {
                writer.WriteLine("\t\tInherits {0} ", codeCompiler.Inherits);
            }
        }

        protected override void WriteNamespaceStart(CodeCompiler codeCompiler, StreamWriter writer)
        {
            writer.WriteLine("Namespace {0}", codeCompiler.DefaultNamespace);
        }

        protected override void WriteImport(StreamWriter writer, string import)
        {
            writer.WriteLine("Imports {0}", import);
        }
    }

    /// <summary>
    /// Holds the language-independent layout of the generated class. Subclasses supply only the
    /// text fragments and the CodeDomProvider.
    /// </summary>
    internal abstract class DefaultCodeCompiler
    {
        /// <summary>
        /// Lazily captures the body of each &lt;script&gt;...&lt;/script&gt; from a fixed set of
        /// characters; a body holding any character outside that set does not match and stays in
        /// the template.
        /// </summary>
        private static readonly Regex scriptRegEx = new Regex(@"<script>([-\]\\!""£$%^&*()_+=|{}[#';:@~.,<>/?+\w\s]+?)</script>", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        protected abstract void WriteNamespaceEnd(StreamWriter writer);
        protected abstract void WriteClassEnd(StreamWriter writer);
        protected abstract void WriteMethodEnd(StreamWriter writer);
        protected abstract void WriteClassStart(CodeCompiler codeCompiler, StreamWriter writer);
        protected abstract void WriteMethodStart(CodeCompiler codeCompiler, StreamWriter writer);
        protected abstract void WriteNamespaceStart(CodeCompiler codeCompiler, StreamWriter writer);
        protected abstract void WriteImport(StreamWriter writer, string import);

        protected abstract void WriteLiteral(StreamWriter writer, string literalText);
        protected abstract void WriteVariable(StreamWriter writer, string variableText);
        protected abstract void WriteCode(StreamWriter writer, string codeText);

        public abstract CodeDomProvider Compiler();
        public abstract string CompilerOptions();

        /// <summary>
        /// Generates the class.
        /// </summary>
        /// <param name="codeCompiler">The code compiler.</param>
        /// <param name="template">The template.</param>
        public virtual string GenerateClass(CodeCompiler codeCompiler, string template)
        {
            // Renders the class into a memory stream and returns it as one string.
            using (MemoryStream writerStream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(writerStream))
                {
                    GenerateClass(codeCompiler, template, writer);
                    writer.Flush();

                    // The stream is rewound after the flush so the reader starts at the first
                    // generated character.
                    writerStream.Seek(0, SeekOrigin.Begin);
                    using (StreamReader reader = new StreamReader(writerStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Generates the class.
        /// </summary>
        /// <param name="codeCompiler">The code compiler.</param>
        /// <param name="template">The template.</param>
        /// <param name="writer">The writer.</param>
        public virtual void GenerateClass(CodeCompiler codeCompiler, string template, StreamWriter writer)
        {
            // Imports come first, in list order, with duplicates written as many times as they
            // appear.
            foreach (string import in codeCompiler.ImportNamespaces)
            {
                WriteImport(writer, import);
            }

            writer.WriteLine();
            WriteNamespaceStart(codeCompiler, writer);
            writer.WriteLine();
            WriteClassStart(codeCompiler, writer);
            writer.WriteLine();

            //Look for any script tags.. <script></script>
            MatchCollection scriptTags = scriptRegEx.Matches(template);
            foreach (Match m in scriptTags)
            {
                // Script bodies are written at class level, before the method, so they can declare
                // fields or helper methods.
                WriteCode(writer, m.Result("$1"));
            }

            // Script tags are removed before ParseTemplate so their contents are not emitted a
            // second time inside the method.
            template = scriptRegEx.Replace(template, string.Empty);

            WriteMethodStart(codeCompiler, writer);

            writer.WriteLine();
            // The remaining template becomes the body of WriteTemplate, between the method start
            // and end.
            ParseTemplate(template, writer);

            WriteMethodEnd(writer);
            writer.WriteLine();
            WriteClassEnd(writer);
            WriteNamespaceEnd(writer);
        }

        /// <summary>
        /// Parses the template.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="writer">The writer.</param>
        protected virtual void ParseTemplate(string template, StreamWriter writer)
        {
            // delimiterLocation is where the next search for "<%" starts; lastDelimiter is where
            // literal text not yet written begins.
            int delimiterLocation = 0;
            int lastDelimiter = 0;
            while ((delimiterLocation = template.IndexOf("<%", delimiterLocation)) > -1)
            {
                // The closing marker is searched for from the opening one, so any "%>" that
                // appears earlier in the text is treated as literal.
                int codeDelimiter = template.IndexOf("%>", delimiterLocation);
                if (codeDelimiter > -1)
                {
                    //Write prior literal chars..
                    if (delimiterLocation - lastDelimiter > 0)
                    {
                        // For "Hi <%= name %>!" the literal "Hi " (0 to 3) is written before the
                        // tag.
                        WriteLiteral(writer, EscapeLine(template.Substring(lastDelimiter, delimiterLocation - lastDelimiter)));
                    }

                    // The text between the markers, trimmed. In the example, Substring(5, 7) gives
                    // "= name", which is then handled as a variable.
                    string processString = template.Substring(delimiterLocation + 2, codeDelimiter - delimiterLocation - 2).Trim();
                    // A leading '=' marks an expression to write out; anything else, even an empty
                    // tag, is emitted as a code line.
                    if (processString != null && processString.Length > 0 && processString.StartsWith("="))
                    {
                        //Use Variable
                        WriteVariable(writer, processString.Substring(1).Trim());
                    }
                    else
                    {
                        //Use Code
                        WriteCode(writer, processString.Trim());
                    }

                    // Moves past "%>", to 14 in the example, so that the next search and the next
                    // literal start after the tag.
                    delimiterLocation = codeDelimiter + 2;
                }
                else
                {
                    // An opening "<%" with no closing marker ends parsing; that tag and everything
                    // after it are then written out as literal text.
                    break;
                }
                lastDelimiter = delimiterLocation;
            }
            // Always writes the trailing literal, even when it is empty; in the example it is "!",
            // and for an empty remainder it is Response.Write("").
            WriteLiteral(writer, EscapeLine(template.Substring(lastDelimiter, template.Length - lastDelimiter)));
        }

        /// <summary>
        /// Escapes the line.
        /// </summary>
        /// <param name="line">The line.</param>
        protected virtual string EscapeLine(string line)
        {
            // Turns raw text into a source expression: plain runs become quoted pieces, and each
            // tab, LF, CR or quote becomes a Chars member reference, all joined with '+'.
            List<int> escapeCharPositions = new List<int>();
            StringBuilder outString = new StringBuilder();
            int appendCount = 0;
            int position = 0;

            //Find all the character escape positions
            while ((position = line.IndexOfAny(new[] { Convert.ToChar(Chars.Tab), Convert.ToChar(Chars.Lf), Convert.ToChar(Chars.Cr), Convert.ToChar(Chars.Quote) }, position)) != -1)
            {
                // Stores the index of each special character; moving one past it keeps the search
                // from finding the same character again.
                escapeCharPositions.Add(position);
                position++;
            }

            if (escapeCharPositions.Count > 0)
            {
                // Appends line.Length as a final stop, so the text after the last special
                // character is emitted as one more piece.
                if (escapeCharPositions[escapeCharPositions.Count - 1] != line.Length)
                {
                    escapeCharPositions.Add(line.Length);
                }

                // position now marks the start of the next plain run, just after the previous
                // special character.
                position = 0;
                for (int i = 0; i < escapeCharPositions.Count; i++)
                {
                    //Add strings..
                    string text = line.Substring(position, escapeCharPositions[i] - position);
                    // Empty runs, such as the one between two adjacent special characters, produce
                    // no quoted piece.
                    if (escapeCharPositions[i] != i && text.Length > 0)
                    {
                        if (appendCount > 0)
                        {
                            // appendCount counts the pieces written so far, so a '+' goes before
                            // every piece except the first.
                            outString.Append(" + ");
                        }
                        outString.Append("\"");
                        outString.Append(text);
                        outString.Append("\"");
                        appendCount++;
                    }

                    // The added stop at line.Length has no character to translate, so only the
                    // plain run before it is written.
                    if (escapeCharPositions[i] < line.Length)
                    {
                        // For "a\tb" the stops are [1, 3], and the result is "a" + Chars.Tab +
                        // "b".
                        if (line.Substring(escapeCharPositions[i], 1) == Chars.Cr)
                        {
                            if (appendCount > 0)
                            {
                                outString.Append(" +");
                            }
                            outString.Append(" Chars.Cr");
                            appendCount++;
                        }
                        else if (line.Substring(escapeCharPositions[i], 1) == Chars.Lf)
                        {
                            if (appendCount > 0)
                            {
                                outString.Append(" +");
                            }
                            outString.Append(" Chars.Lf");
                            appendCount++;
                        }
                        else if (line.Substring(escapeCharPositions[i], 1) == Chars.Tab)
                        {
                            if (appendCount > 0)
                            {
                                outString.Append(" +");
                            }
                            outString.Append(" Chars.Tab");
                            appendCount++;
                        }
                        else if (line.Substring(escapeCharPositions[i], 1) == Chars.Quote)
                        {
                            if (appendCount > 0)
                            {
                                outString.Append(" +");
                            }
                            outString.Append(" Chars.Quote");
                            appendCount++;
                        }
                    }
                    // Skips the single special character just translated.
                    position = escapeCharPositions[i] + 1;
                }
            }
            else
            {
                // Without special characters, the text goes into one pair of quotes unchanged,
                // e.g. abc becomes "abc".
                return string.Format("\"{0}\"",line);
            }
            return outString.ToString();
        }
    }
}
