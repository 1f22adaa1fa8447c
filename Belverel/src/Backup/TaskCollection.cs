/*
 * Holds an untyped list of tasks; Add returns the new item's index.
 */
using System.Collections;

namespace Belverel.Backup
{
	public class TaskCollection : CollectionBase
	{
		public TaskCollection()
		{
		}

		public int Add(Task task)
		{
			return List.Add(task);
		}
	}
}
