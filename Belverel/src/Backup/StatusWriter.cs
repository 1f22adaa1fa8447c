/*
 * Defines where a task run reports progress. While tasks run, WriteStatus prints a task's type
 * name without a line break, WriteStatusResult then ends that line with OK or Fail, and
 * WriteStatusLine prints whole lines such as exception messages. ConsoleStatusWriter sends all of
 * this to the console; DebugStatusWriter discards it.
 */
using System;

namespace Belverel.Backup
{

    public abstract class StatusWriter
    {
        public StatusWriter() { }

        public abstract void WriteStatus(string message);
        public abstract void WriteStatusLine(string message);
        public abstract void WriteStatusResult(bool result);
    }

    public class ConsoleStatusWriter : StatusWriter
    {
        public ConsoleStatusWriter() { }

        public override void WriteStatus(string message)
        {
            Console.Write(message);
        }
         
        public override void WriteStatusLine(string message)
        {
            Console.WriteLine(message);
        }

        public override void WriteStatusResult(bool result)
        {
            // Completes the line that WriteStatus started, so the output reads like
            // "StartService...OK".
            if (result) 
                Console.WriteLine("...OK"); 
            else 
                Console.WriteLine("...Fail");
        }

    }

    /// <summary>
    /// Every member is empty, so a run produces no output at all.
    /// </summary>
    public class DebugStatusWriter : StatusWriter
    {
        public DebugStatusWriter() { }

        public override void WriteStatus(string message)
        {
        }

        public override void WriteStatusLine(string message)
        {
        }

        public override void WriteStatusResult(bool result)
        {
        }

    }
}
