/*
 * Gives every task step a shared base. Each concrete action overrides Execute, and the common
 * helpers work out the working folder and expand $NAME$ placeholders in setting text.
 * CreateWorkDir either builds a fresh folder and stores its path as the task's WorkDir value, so
 * later text can use $WORKDIR$, or it expands and creates the configured folder.
 * ExpandControlCommands first substitutes clock, machine and special-folder tokens, then the
 * values of the task and of each ancestor in turn.
 */
using System;
using System.IO;
using System.Reflection;

namespace Belverel.Backup
{
    public abstract class TaskAction
    {

        // Subclasses get to override this skill
        public abstract int Execute(Task task);

        public TaskAction()
        {
        }

        // Creates a work directory <CommonApplicationData>\Guid unless WorkDir is given
        public string CreateWorkDir(Task task)
        {
            string dir = string.Empty;
            NV v = task.FindParameter("WorkDir");
            if (v == null)
            {
                // Guid format "B" wraps the digits in braces, so the folder name is the new GUID
                // in braces; a fresh GUID per call gives each run without WorkDir its own folder.
                dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Guid.NewGuid().ToString("B"));
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Recording the path in Values lets ExpandControlCommands resolve $WORKDIR$ for
                // this task and, through the parent walk, for tasks below it.
                task.Values.Add("WorkDir", dir, true);
                return dir;
            }
            else
            {
                // A configured WorkDir may itself hold placeholders such as $FILEDATE$, so it is
                // expanded before the folder is checked and created.
                dir = ExpandControlCommands(task, v.GetString());
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return dir;
            }
        }
        
        // Expands control commands
        public string ExpandControlCommands(Task task, string text)
        {
            string expanded_text = text;
            // Replace is exact and case-sensitive with a $ on both sides, so $DATE$ does not touch
            // $FILEDATE$, $DESKTOP$ does not touch $DESKTOPDIRECTORY$ and $APPLICATIONDATA$ does
            // not touch $LOCALAPPLICATIONDATA$.
            expanded_text = expanded_text.Replace("$DAY$", DateTime.Now.Day.ToString("D2"));
            expanded_text = expanded_text.Replace("$MONTH$", DateTime.Now.Month.ToString("D2"));
            expanded_text = expanded_text.Replace("$YEAR$", DateTime.Now.Year.ToString("D4"));
            // $FILEDATE$ (yyyyMMdd) and $FILETIME$ (HHmmss) carry no separators, unlike $DATE$
            // with dashes and $TIME$ with colons.
            expanded_text = expanded_text.Replace("$FILEDATE$", DateTime.Now.ToString("yyyyMMdd"));
            expanded_text = expanded_text.Replace("$DATE$", DateTime.Now.ToString("yyyy-MM-dd"));

            expanded_text = expanded_text.Replace("$FILETIME$", DateTime.Now.ToString("HHmmss"));
            expanded_text = expanded_text.Replace("$TIME$", DateTime.Now.ToString("HH:mm:ss"));
            expanded_text = expanded_text.Replace("$HOUR$", DateTime.Now.ToString("HH"));
            expanded_text = expanded_text.Replace("$MIN$", DateTime.Now.ToString("mm"));
            expanded_text = expanded_text.Replace("$SEC$", DateTime.Now.ToString("ss"));

            expanded_text = expanded_text.Replace("$MACHINE$", Environment.MachineName);
            expanded_text = expanded_text.Replace("$USERNAME$", Environment.UserName);
            expanded_text = expanded_text.Replace("$DOMAIN$", Environment.UserDomainName);
            expanded_text = expanded_text.Replace("$APPPATH$", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            expanded_text = expanded_text.Replace("$PERSONAL$", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            expanded_text = expanded_text.Replace("$SYSTEM$", Environment.GetFolderPath(Environment.SpecialFolder.System));
            expanded_text = expanded_text.Replace("$MYCOMPUTER$", Environment.GetFolderPath(Environment.SpecialFolder.MyComputer));
            expanded_text = expanded_text.Replace("$LOCALAPPLICATIONDATA$", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            expanded_text = expanded_text.Replace("$APPLICATIONDATA$", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            expanded_text = expanded_text.Replace("$DESKTOP$", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            expanded_text = expanded_text.Replace("$DESKTOPDIRECTORY$", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            expanded_text = expanded_text.Replace("$COMMONAPPLICATIONDATA$", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            expanded_text = expanded_text.Replace("$PROGRAMFILES$", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            expanded_text = expanded_text.Replace("$CALLSTACK$", task.CallStack.ToString());

            // The starting task's values are substituted before its parent's, so when a child and
            // an ancestor share a name the child's value wins; names are upper-cased, so a value
            // named Database fills only $DATABASE$.
            Task current_task = task;
            // Recursive find up through task tree
            do
            {
                foreach (NV v in current_task.Values)
                {
                    // Later values scan text already substituted, so a value holding another
                    // value's token can be expanded in turn, but the fixed tokens above are not
                    // applied again.
                    expanded_text = expanded_text.Replace(string.Format("${0}$", v.Name.ToUpper()), v.GetString());
                }
                if (current_task.Parent == null)
                    break;
                current_task = current_task.Parent;
            }
            while (current_task != null);

            return expanded_text;
        }
    }
}
