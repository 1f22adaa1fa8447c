/*
 * Declares the features a provider may claim and the abstract server that each provider derives
 * from. A server keeps the connection it was made with and caches its databases, logins and logs
 * in protected fields that the provider's property getters fill. Callers ask Supports before
 * offering a feature listed in ClientSupports.
 */
namespace Belverel.SQLTools.Common
{
    public enum ClientSupports
    {
        Backup, CreateDatabase, DefaultConstraints, SpHelpIndex, SpHelpText, HelpDatabase, ExtendedProperties,
        CreateColumnSupported, CreateTableStatement, HelpIndex, SpHelpConstraint, ConnectionUserInstance,
        CreateDatabaseStatement, SqlCmdExec, SchemasSupported, TargetedTableStatistics, TruncateTable, GotoTrigger,
        TargetedTableStatisticsUseStatisticsDialog, AlterTableObjectTargeted, CreateUserIdentity, ExtractChangeScript,
        ExecuteFullTextIndex, ExecuteUpdateUsageSupported, HelpTableObject, HelpColumns, HelpColumnsObject,
        CreateColumnConstraintsObject
    }

    public abstract class SqlServer
    {
        protected SqlDatabaseCollection _databases;
        protected SqlObjectCollection _logins;
        protected SqlObjectCollection _logs;
        /// <summary>
        /// Characters that wrap an identifier: SQL Server style brackets unless a provider's
        /// constructor replaces them, as the PostgreSQL server does with double quotes.
        /// </summary>
        protected string _escapeOpen = "[";
        protected string _escapeClosed = "]";

        public SqlServerConnection Connection { get; }

        /// <summary>
        /// Whether this copy of the product holds a licence. This build carries no licence, and
        /// nothing here grants one, so it stays false.
        /// </summary>
        public bool IsLicensed { get; }

        public abstract SqlDatabaseCollection Databases { get; set; }
        public abstract SqlObjectCollection Logins { get; set; }
        public abstract SqlObjectCollection Logs { get; set; }

        protected SqlServer(SqlServerConnection connection)
        {
            Connection = connection;
        }

        public abstract bool Supports(ClientSupports supports);

        /// <summary>
        /// Does nothing here; providers that override it drop their own cached collections and then
        /// call it.
        /// </summary>
        public virtual void Refresh() { }
    }
}
