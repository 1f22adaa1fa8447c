/*
 * Records each executed task's name, start and end times and result, and renders them as a text
 * table. Add creates an entry from the task's name and returns it, so the caller can stamp it with
 * SetStart and SetEnd.
 */
using System;
using System.Text;
using System.Collections;

namespace Belverel.Backup
{
    public class TaskCallStack : CollectionBase
	{
		/// <summary>
		/// Casts the stored item back to TaskCallInfo.
		/// </summary>
		public TaskCallInfo this[int index]
		{
			get
			{
				return ((TaskCallInfo)List[index]);
			}
		}

		public TaskCallStack()
		{
		}

		public TaskCallInfo Add(Task task)
		{
			TaskCallInfo taskStackItem = new TaskCallInfo(task);
			List.Add(taskStackItem);
			return taskStackItem;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("\r\n");

			sb.Append("-------------------------------------------------------------------------------\r\n");
			// Columns are left-aligned and padded to 20, 25, 25 and 10 characters; longer values
			// are not cut and push later columns right.
			sb.AppendFormat("{0,-20} {1,-25} {2,-25} {3,-10} \r\n", "Task", "Started", "Completed", "Result");
			sb.Append("-------------------------------------------------------------------------------\r\n");
			
			foreach (TaskCallInfo taskCallStackItem in List)
			{
				// Entries never stamped show DateTime.MinValue in the same format.
				sb.AppendFormat("{0,-20} {1,-25} {2,-25} {3,-10}\r\n", taskCallStackItem.Name, taskCallStackItem.Started.ToString("yyyy-MM-dd HH:mm:ss.fff"), taskCallStackItem.Completed.ToString("yyyy-MM-dd HH:mm:ss.fff"), taskCallStackItem.Result);
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// Stack Entry for Call Stack
	/// </summary>
	public class TaskCallInfo
	{
		private string _name;
		private DateTime _started;
		private DateTime _completed;
		private int _result;

		public string Name
		{
			get{ return _name; }
			set{ _name = value; }
		}

		public DateTime Started
		{
			get{ return _started; }
			set{ _started = value; }
		}

		public DateTime Completed
		{
			get{ return _completed; }
			set{ _completed = value; }
		}

		public int Result
		{
			get{ return _result; }
			set{ _result = value; }
		}

		public TaskCallInfo()
		{
		}

		public TaskCallInfo(Task task)
		{
			this.Name = task.Name;
		}

		public void SetStart()
		{
			// This is local clock time from DateTime.Now.
			this.Started = DateTime.Now;

		}

		/// <summary>
		/// Leaves Result unchanged, which is zero unless it was set earlier.
		/// </summary>
		public void SetEnd()
		{
			this.Completed = DateTime.Now;
		}
		
		public void SetEnd(int result)
		{
			this.Completed = DateTime.Now;
			this.Result = result;
		}

		public void SetResult(int result)
		{
			this.Result = result;
		}
	}
}
