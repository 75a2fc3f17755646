/*
 * Acts as an updater: it spins until no process named "Client Keeper" is left, then reads the new
 * version and a target executable path from two files beside itself. It overwrites that target
 * with update\ClientKeeper.exe, then relocates every file and subfolder of its own folder into a
 * sibling folder named after the version. baseDir starts as that folder and is retargeted before
 * MoveDir receives it.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

namespace updateClientKeeper
{
    class Program
    {
        /// <summary>
        /// Initialised from the startup folder; Main later replaces it with the versioned sibling
        /// folder that receives the moved files.
        /// </summary>
        static DirectoryInfo baseDir = new DirectoryInfo(Application.StartupPath);

        static void Main(string[] args)
        {
            string appPath;

            bool isRunning = true;
            // Polls with no delay until a full scan finds no match, so the copy below never starts
            // while the app is running.
            do
            {
                Process[] ps = Process.GetProcesses(".");
                isRunning = false;
                foreach (Process p in ps)
                {
                    try
                    {
                        // ProcessName omits the ".exe" extension; a process that exits mid-scan
                        // throws InvalidOperationException, which is ignored.
                        if (p.ProcessName == "Client Keeper")
                        {
                            isRunning = true;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            } while (isRunning);

            {
                string updateVersion;

                // Only the first line is read; it becomes the new folder's name.
                using (StreamReader sr = new StreamReader(Application.StartupPath + "\\updateinfo.dat"))
                {
                    updateVersion = sr.ReadLine();
                }
                File.Delete(Application.StartupPath + "\\updateinfo.dat");



                using (StreamReader sr = new StreamReader(Application.StartupPath + "\\appPath.dat"))
                {
                    appPath = sr.ReadLine();
                }


                {
                    string path = Application.StartupPath + "\\update\\ClientKeeper.exe";

                    if (File.Exists(appPath))
                    {
                        File.Delete(appPath);
                    }
                    // Overwrite is enabled, so the copy succeeds even if appPath was not present.
                    File.Copy(path, appPath, true);
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }


                    baseDir = baseDir.Parent;
                    // Creates a sibling folder, e.g. startup C:\App\1.0 with version "1.1" gives
                    // C:\App\1.1.
                    baseDir = baseDir.CreateSubdirectory(updateVersion);


                    //删除文件
                    string[] files = Directory.GetFiles(Application.StartupPath);
                    for (int i = 0; i < files.Length; i++)
                    {
                        try
                        {
                            // Copy without overwrite: a name already in the target throws, is
                            // swallowed, and the source file stays in place.
                            File.Copy(files[i], baseDir.FullName + "\\" + new FileInfo(files[i]).Name);
                            File.Delete(files[i]);                            
                        }
                        catch
                        {
                        }
                    }


                    MoveDir(Application.StartupPath, baseDir);
                }
            }
           
        }

        /// <summary>
        /// Recreates each subfolder of curr_dir under dest_dir, moves deeper levels first, then
        /// this level's files; the emptied source folders themselves are left behind.
        /// </summary>
        private static void MoveDir(string curr_dir, DirectoryInfo dest_dir)
        {
            try
            {
                string[] dirs = Directory.GetDirectories(curr_dir);
                for (int i = 0; i < dirs.Length; i++)
                {
                    DirectoryInfo subdir = dest_dir.CreateSubdirectory(new DirectoryInfo(dirs[i]).Name);
                    MoveDir(dirs[i], subdir);

                    //删除文件
                    string[] files = Directory.GetFiles(dirs[i]);
                    for (int j = 0; j < files.Length; j++)
                    {
                        try
                        {
                            string currentfile = dirs[i] + "\\" + new FileInfo(files[j]).Name;
                            // Unlike the top-level copy, this one overwrites existing files in the
                            // target.
                            File.Copy(currentfile, subdir.FullName + "\\" + new FileInfo(files[j]).Name, true);
                            File.Delete(currentfile);
                        }
                        catch
                        {
                        }
                    }
                }           

            }
            catch (Exception ex)
            {
                // A failure outside the per-file try stops the rest of this level's folders and is
                // shown in a dialog.
                MessageBox.Show(ex.Message);
            }
        }

    }
}
