/*
 * Waits until no process named "CRM" is running, then overwrites the executable at the path stored
 * in appPath.dat with update\CRM.exe from the startup folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ConsoleApplication1
{
    class Program
    {
        static void Main(string[] args)
        {
            string appPath;
            var isRunning = true;
            // Polls with no delay, ending only after a full pass finds no match.
            do
            {
                var processList = Process.GetProcesses(".");
                isRunning = false;

                foreach (var item in processList)
                {
                    // Reading ProcessName throws InvalidOperationException if that process has
                    // already exited, so such entries are skipped.
                    try
                    {
                        if (item.ProcessName == "CRM")
                            isRunning = true;
                    }
                    catch (System.InvalidOperationException)
                    {
                    }
                }

            } while (isRunning);

            //read the installed executable's path from appPath.dat
            using (StreamReader reader = new StreamReader(System.Windows.Forms.Application.StartupPath + "\\appPath.dat"))
            {
                appPath = reader.ReadLine();
            }

            var updateExePath = System.Windows.Forms.Application.StartupPath + "\\update\\CRM.exe";
            if (File.Exists(appPath))
                File.Delete(appPath);
            // Throws if update\CRM.exe is absent.
            File.Copy(updateExePath, appPath, true);
        }
    }
}
