/*
 * Thrown when a task needs a parameter that neither it nor any of its parents holds.
 */
using System;

namespace Belverel.Backup
{
    public class NVMissingException : Exception
    {
        public NVMissingException(string name) : base(String.Format("Required parameter {0} is missing.", name)) { }
    }
}
