/*
 * Brings the process's current folder up to date from a source folder. The source path comes from
 * a file named by the first argument, from the registry, or from a folder dialog. Files listed in
 * delete_list.txt are removed first. Top-level files that are missing or older locally are then
 * copied, and UpdateDirectories repeats this for every subfolder. Finally regsvr32 runs on the
 * plugin and on any subfolder files named in setup.ini. The two static lists carry those names
 * into UpdateDirectories and the chosen paths back to Main, so setup.ini must be read before
 * UpdateDirectories is called.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Patcher2
{
    class Program
    {
        private const string plg = "LanrinixPower.plg";
        private const string deleteL = "delete_list.txt";
        private const string setupF = "setup.ini";

        /// <summary>
        /// File names read from setup.ini; UpdateDirectories matches them exactly and
        /// case-sensitively against subfolder file names.
        /// </summary>
        static List<string> forRegistryFind = new List<string>();
        /// <summary>
        /// Full local paths queued for regsvr32, filled during UpdateDirectories and consumed at
        /// the end of Main.
        /// </summary>
        static List<string> forRegistry = new List<string>(); 

        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("Начало работы");

            var current = Directory.GetCurrentDirectory();

            string path = string.Empty;

            // "new" forces the folder dialog even when a path is stored; any other first argument
            // is treated as a file holding the path.
            if (args.Length > 0 && args[0] != "new") 
            {
                try
                {
                    // The argument names a file whose whole text is the update folder path, not
                    // the folder itself; surrounding white space such as a trailing newline is dropped.
                    path = File.ReadAllText(args[0]).Trim();
                }
                catch 
                {
                    Console.WriteLine("Неправильно задан файл: " + args[0]);
                    return;
                }

            }
            else
            {
                var registryKey = Registry.LocalMachine.OpenSubKey(@"Software\LanrinixSoft\LanrinixPower");

                if (registryKey != null) 
                {
                    path = (string)registryKey.GetValue("SourceDir");
                }
                
                // Because this sits in the else branch, the condition holds only when there are no
                // arguments; the empty block keeps the stored path, while "new", a missing key or
                // a missing SourceDir value leads to the dialog.
                if ((args.Length <= 0 || args[0] != "new") && registryKey != null && path != null)
                {
                    
                }
                else 
                {
                    var folder = new FolderBrowserDialog();
                    folder.Description = "Укажите рабочую папку откуда обновлять";
                    folder.ShowNewFolderButton = false;

                    if (folder.ShowDialog() == DialogResult.OK)
                    {
                        path = folder.SelectedPath;

                        // Stores the chosen folder under HKLM so later runs without arguments
                        // reuse it.
                        var key = Registry.LocalMachine.CreateSubKey(@"Software\LanrinixSoft\LanrinixPower");
                        key.SetValue("SourceDir", path);
                    }
                    else 
                    {
                        return;
                    }
                }
            }

            // Directory.Exists returns false for null, so a path never found in the registry also
            // stops here.
            if (!Directory.Exists(path)) 
            {
                Console.WriteLine("Не найдена папка c обновлениями: " + path);
                return;
            }
                        
            string[] files = Directory.GetFiles(path);
            
            var isRegister = false;

            string deleteLPath = null;
            string setupFPath = null;
            
            // Names are compared case-sensitively, so "Setup.ini" would be treated as an ordinary
            // file and copied.
            foreach (var file in files) 
            {                
                var fileName = Path.GetFileName(file);

                if (fileName == deleteL) { deleteLPath = file; }
                if (fileName == setupF) { setupFPath = file; }
            }

            //delete files

            if (deleteLPath != null) 
            {
                // Each line is a path relative to the current folder; a failure is reported for
                // that entry only and the loop goes on.
                var deleteList = File.ReadAllLines(deleteLPath);

                foreach (var file in deleteList)
                {
                    try
                    {
                        var deletePath = current + Path.DirectorySeparatorChar + file;

                        // The containment check skips entries that escape the folder: with current
                        // C:\App, "..\x.dll" resolves to C:\x.dll, which lacks the C:\App\ prefix
                        // and is left alone.
                        if (File.Exists(deletePath) && IsInsideFolder(current, deletePath))
                        {
                            File.Delete(deletePath);
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Не удалось удалить файл " + file);
                    }
                }
            }

            //update files

            foreach (var file in files)
            {
                var source = file;
                var fileName = Path.GetFileName(file);
                
                if (fileName == deleteL || fileName == setupF) { continue; }

                var target = current + Path.DirectorySeparatorChar + fileName;

                if (File.Exists(target))
                {
                    var sourceDt = File.GetLastWriteTime(source);
                    var targetDt = File.GetLastWriteTime(target);

                    // Only a strictly newer source is copied; equal timestamps count as up to
                    // date.
                    if (sourceDt > targetDt)
                    {
                        // The plugin is flagged before copying, so registration still runs even if
                        // this copy fails.
                        if (fileName == plg)
                        {
                            isRegister = true;
                        }

                        CopyFile(file, source, target);
                    }
                }
                else
                {
                    if (fileName == plg)
                    {
                        isRegister = true;
                    }

                    // A failed copy of a file new to this folder aborts the whole run, skipping
                    // directories and registration; a failed overwrite above does not stop
                    // anything.
                    if (!CopyFile(file, source, target)) 
                    {
                        return;
                    }
                }
            }

            //add setupF to registry find

            if (setupFPath != null)
            {
                // Read only after the top-level copy, so these names apply to files inside
                // subfolders and never to top-level ones.
                forRegistryFind.AddRange(File.ReadAllLines(setupFPath));
            }

            //directories

            UpdateDirectories(current, path);

            //register

            if (isRegister)
            {
                Console.WriteLine("Регестрируем plg по адресу: " + current);

                // The plugin name is relative and resolves against the working directory set on
                // the next line; each regsvr32 call is awaited before the next step.
                var pInfo = new ProcessStartInfo("regsvr32", plg);
                pInfo.WorkingDirectory = current;
                pInfo.UseShellExecute = false;
                pInfo.RedirectStandardError = true;
                pInfo.RedirectStandardOutput = true;
                pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(pInfo).WaitForExit();
            }

            foreach (var file in forRegistry)
            {
                Console.WriteLine("Регестрируем файл по адресу: " + file);

                // The path is quoted because folder names may contain spaces.
                var pInfo = new ProcessStartInfo("regsvr32", "\"" + file + "\"");
                pInfo.WorkingDirectory = Path.GetDirectoryName(file);
                pInfo.UseShellExecute = false;
                pInfo.RedirectStandardError = true;
                pInfo.RedirectStandardOutput = true;
                pInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(pInfo).WaitForExit();
            }

            Console.WriteLine("Окончание работы");
        }

        /// <summary>
        /// Mirrors each subfolder of path into a folder of the same name under current, depth
        /// first, using the same newer-or-missing rule as Main. Only delete_list.txt is skipped
        /// here, so a nested setup.ini is copied like any other file. Copy failures are not
        /// checked, and matching files are queued for registration before the copy is attempted.
        /// </summary>
        private static void UpdateDirectories(string current, string path) 
        {
            string[] directories = Directory.GetDirectories(path);

            foreach (var directory in directories)
            {
                var directoryName = Path.GetFileName(directory);

                var target = Path.Combine(current, directoryName);

                string[] files = Directory.GetFiles(directory);

                foreach (var file in files)
                {
                    var source = file;

                    var fileName = Path.GetFileName(file);

                    if (fileName == deleteL) { continue; }

                    var currentFile = target + Path.DirectorySeparatorChar + fileName;

                    if (File.Exists(currentFile))
                    {
                        var sourceDt = File.GetLastWriteTime(source);
                        var targetDt = File.GetLastWriteTime(currentFile);

                        if (sourceDt > targetDt)
                        {
                            if (forRegistryFind.Contains(fileName)) 
                            {
                                forRegistry.Add(currentFile);
                            }

                            CopyFile(file, source, currentFile);
                        }
                    }
                    else
                    {
                        if (forRegistryFind.Contains(fileName))
                        {
                            forRegistry.Add(currentFile);
                        }

                        CopyFile(file, source, currentFile);
                    }
                }

                // Recurses with the mirrored pair: for example, path\Plugins\Sub is copied into
                // current\Plugins\Sub.
                UpdateDirectories(target, directory);
            }
        }

        private static bool IsInsideFolder(string folder, string candidate)
        {
            // The trailing separator stops sibling folders from matching: root C:\App\ does not
            // prefix C:\App2\f.dll, but C:\App would.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case, matching how Windows paths behave.
            return Path.GetFullPath(candidate).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false for any failure: an IOException, taken to mean a file held open by a
        /// running application, is shown in a message box; any other failure is logged.
        /// </summary>
        private static bool CopyFile(string file, string source, string target) 
        {
            Console.WriteLine("Копирование файла: " + Path.GetFileName(file));

            try
            {
                string targetPath = Path.GetDirectoryName(target);
                if (!Directory.Exists(targetPath))
                {
                    // Creating the target folder here is how subfolders new to the local copy come
                    // into existence.
                    Directory.CreateDirectory(targetPath);
                }
                // Overwrites an existing target, whose timestamp the caller has already found
                // older.
                File.Copy(source, target, true);
            }
            catch (IOException)
            {
                var fileName = Path.GetFileName(source);

                if (fileName == plg)
                {
                    MessageBox.Show("Закройте приложение LanrinixPower и повторите попытку.", "Доступ к файлу заблокирован");
                }
                else 
                {
                    MessageBox.Show("Закройте приложение \"Технологическое присоединение\" и повторите попытку.", "Доступ к файлу заблокирован");
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                return false;
            }

            return true;
        }
    }
}
