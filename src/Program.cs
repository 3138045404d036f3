/*
 * Chooses between a headless install, when --silent is among the arguments, and the interactive
 * installer window, which otherwise runs on the Windows Forms message loop.
 */
using System;

namespace Obvezo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "--silent") >= 0)
            {
                string log = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "obvezo-install.log");
                var inst = new InstallerForm();
                // Exit code 0 means success and 1 means failure; details go to the log.
                Environment.Exit(inst.SilentInstall(log) ? 0 : 1);
                return;
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new InstallerForm());
        }
    }
}
