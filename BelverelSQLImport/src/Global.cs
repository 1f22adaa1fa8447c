using Belverel.SQLImport.Engine;

namespace Belverel.SQLImport
{
    /// <summary>
    /// The import the program is working on.
    /// </summary>
    internal static class Global
    {
        public static ImportProject TheActiveProject { get; } = new ImportProject();
    }

    /// <summary>
    /// An import: the source its rows are read from.
    /// </summary>
    internal class ImportProject
    {
        public DataSourceReader DataReader { get; set; }
    }
}
