using System;
using System.IO;
using System.Reflection;
using System.Text;
using Belverel.SQLTools.Common.TemplateEngine;

namespace Belverel.SQLTools.Compiler
{
    /// <summary>
    /// A Template Compiler
    /// </summary>
    public class TemplateCompiler
    {
        /// <summary>
        /// Returns the standard template directory
        /// </summary>
        /// <value>The template directory.</value>
        public static string TemplateDirectory
        {
            get
            {
                // Templates live under the user's Documents folder in "My Templates".
                string templateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Templates");
                if (Directory.Exists(templateDirectory) == false)
                {
                    // Created on first read, so reading this property can touch the file system.
                    Directory.CreateDirectory(templateDirectory);
                }
                return templateDirectory;
            }
        }

        /// <summary>
        /// Compiles the template, returning an Instance of class (from the template)
        /// </summary>
        /// <param name="templateFileName">Name of the template file.</param>
        public static StreamWriterTemplateBase CompileTemplate(string templateFileName)
        {
            // A missing file returns null rather than throwing.
            if (File.Exists(templateFileName))
            {
                CodeCompiler codeComp = new CodeCompiler();
                string code = codeComp.GenerateClass(templateFileName);
                StringBuilder results = new StringBuilder();
                Assembly asm = codeComp.CompileClass(code, results);
                if (asm != null)
                {
                    // Null is also returned when the class does not derive from
                    // StreamWriterTemplateBase, since "as" yields null.
                    return codeComp.CreateInstance(asm) as StreamWriterTemplateBase;
                }
            }
            return null;
        }
    }
}
