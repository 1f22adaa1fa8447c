/*
 * Starts the import window on the single-threaded apartment that Windows Forms dialogs need; the
 * test assembly can reach internal types.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Belverel.SQLTools.Tests")]

namespace Belverel.SQLImport
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
