/*
 * Task action registered under the name "StartService". It starts the service on the local machine
 * named by the ServiceName parameter, after passing that name through ExpandControlCommands. It
 * then waits for the service to reach Running, for up to ServiceTimeout minutes (2 by default),
 * and returns 0 on success or -1 when no ServiceName is found.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Belverel.Framework.Interface;

namespace Belverel.Backup
{

    [TaskAttribute("StartService")]
    public class StartService : TaskAction
    {
        public StartService() { }

        public override int Execute(Task task)
        {
            NV NVServiceName = task.FindParameter("ServiceName");
            NV NVServiceTimeout = task.FindParameter("ServiceTimeout");

            TimeSpan MaxFindServiceTime = new TimeSpan(0, 2, 0);                     // default 2 min 
            // ServiceTimeout is read as whole minutes; a value of 5 gives a wait of 00:05:00. Like
            // ServiceName, it may come from this task or from any ancestor task.
            if (NVServiceTimeout != null)
                MaxFindServiceTime = new TimeSpan(0, NVServiceTimeout.GetInt32(), 0);

            if (NVServiceName != null)
            {
                // The "." machine name means the local computer.
                using (ServiceController controller = new ServiceController(ExpandControlCommands(task, NVServiceName.GetString()) ,"."))
                {
                    Thread.Sleep(1000);
                    // A service that is already running is left as it is and counts as success without
                    // a restart.
                    if (controller.Status != ServiceControllerStatus.Running)
                        controller.Start();
                    // WaitForStatus throws when the wait time runs out. The exception reaches
                    // Task.RunTask, which reports Fail and runs the OnFail tasks.
                    controller.WaitForStatus(ServiceControllerStatus.Running, MaxFindServiceTime);
                    if (controller.Status == ServiceControllerStatus.Running)
                        return 0;
                }
            }
            return -1;
        }

    }
}
