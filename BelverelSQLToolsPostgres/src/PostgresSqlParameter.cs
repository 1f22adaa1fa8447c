/*
 * Declares an internal parameter type whose only member is an empty constructor.
 */
namespace Belverel.SQLTools.Postgres
{
	internal class PostgresSqlParameter
	{
		public PostgresSqlParameter()
		{
		}
	}
}
