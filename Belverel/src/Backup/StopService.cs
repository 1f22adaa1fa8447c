/*
 * Task action registered under the name "StopService". It stops the service on the local machine
 * named by the ServiceName parameter, after passing that name through ExpandControlCommands. It
 * then waits up to ServiceTimeout minutes (2 by default) for the Stopped state, and returns 0 on
 * success or -1 when no ServiceName is found.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Belverel.Framework.Interface;

namespace Belverel.Backup
{

    [TaskAttribute("StopService")]
    public class StopService : TaskAction
    {
        public StopService() { }

        public override int Execute(Task task)
        {
            NV NVServiceName = task.FindParameter("ServiceName");
            NV NVServiceTimeout = task.FindParameter("ServiceTimeout");

            TimeSpan MaxFindServiceTime = new TimeSpan(0, 2, 0);                     // default 2 min 
            // ServiceTimeout is read as whole minutes; a value of 10 gives 00:10:00. The parameter
            // can be inherited from an ancestor task.
            if (NVServiceTimeout != null)
                MaxFindServiceTime = new TimeSpan(0, NVServiceTimeout.GetInt32(), 0);

            if (NVServiceName != null)
            {
                using (ServiceController controller = new ServiceController(ExpandControlCommands(task, NVServiceName.GetString()) , "."))
                {
                    Thread.Sleep(1000);
                    // A service that is already stopped is not sent a stop request and counts as
                    // success.
                    if (controller.Status != ServiceControllerStatus.Stopped)
                        controller.Stop();
                    // If the wait runs out, WaitForStatus throws instead of returning. The exception
                    // reaches Task.RunTask, which reports Fail and runs OnFail.
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, MaxFindServiceTime);
                    if (controller.Status == ServiceControllerStatus.Stopped)
                        return 0;
                }
            }
            return -1;
        }

    }
}
