/*
 * Runs the built Patcher2.exe under Mono as a child process and checks the files it leaves behind,
 * a registration log and its console output. Each test gets a fresh temporary root holding an
 * install folder and an update folder. The test fills the update folder, writes a path file naming
 * it, and runs the exe with the install folder as working directory. The child's environment
 * points the registry, the log and PATH lookups into the temporary root, and Dispose deletes that
 * root afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Patcher2.Tests
{
    // Runs the built Patcher2.exe under Mono as the README starts it, in a fresh installation folder.
    public class UpdaterTests : IDisposable
    {
        private static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// AppContext.BaseDirectory ends in a separator, so from
        /// tests/Patcher2.Tests/bin/Debug/&lt;tfm&gt;/ the five ".." steps climb to the repository
        /// root.
        /// </summary>
        private static readonly string Repo = Path.GetFullPath(Path.Combine(Bin, "../../../../.."));
        /// <summary>
        /// Parent of the test output folder is the build configuration, so a Debug test build runs
        /// src/bin/Debug/net48/Patcher2.exe.
        /// </summary>
        private static readonly string Exe = Path.Combine(Repo, "src", "bin", new DirectoryInfo(Bin).Parent.Name, "net48", "Patcher2.exe");

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own GUID-named root
        /// and tests cannot see each other's files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "patcher2-" + Guid.NewGuid().ToString("N"));
        private readonly string install;
        private readonly string update;

        public UpdaterTests()
        {
            install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            update = Directory.CreateDirectory(Path.Combine(root, "update")).FullName;
        }

        public void Dispose()
        {
            // The recursive delete also removes the log and registry folders that Run places under
            // root.
            Directory.Delete(root, true);
        }

        private string Log => Path.Combine(root, "regsvr32.log");

        private string Write(string folder, string name, string text)
        {
            var file = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        private string PathFile(string folder)
        {
            // Every call overwrites the same root/path.txt, whose only line is the folder to
            // update from.
            return Write(root, "path.txt", folder + "\n");
        }

        private string Run(params string[] args)
        {
            var pInfo = new ProcessStartInfo("mono") { WorkingDirectory = install, UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            pInfo.ArgumentList.Add(Exe);
            foreach (var arg in args)
            {
                pInfo.ArgumentList.Add(arg);
            }
            // Lets Mono resolve Windows-style paths, such as the backslash entries in
            // delete_list.txt, on a Unix file system.
            pInfo.Environment["MONO_IOMAP"] = "all";
            pInfo.Environment["LANG"] = "C.UTF-8";
            // The stubs folder comes first in the colon-separated PATH, so a regsvr32 there is
            // found before any other.
            pInfo.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // The registration tests read this file as the list of paths passed for registration,
            // one per line.
            pInfo.Environment["REGSVR32_LOG"] = Log;
            // Mono keeps its emulated registry under this folder, which is where
            // UpdatesFromRememberedSourceDirWithoutArgument plants SourceDir.
            pInfo.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            using (var process = Process.Start(pInfo))
            {
                // Output is read to the end before waiting, so a full stdout pipe cannot block the
                // child while the test waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void CopiesNewAndStrictlyNewerFilesOnly()
        {
            // The timestamps are one hour apart, and equal times in same.txt show that only a
            // strictly later update file replaces an installed one.
            var now = DateTime.Now;
            Write(update, "new.txt", "new");
            File.SetLastWriteTime(Write(update, "newer.txt", "update"), now);
            File.SetLastWriteTime(Write(install, "newer.txt", "installed"), now.AddHours(-1));
            File.SetLastWriteTime(Write(update, "older.txt", "update"), now.AddHours(-1));
            File.SetLastWriteTime(Write(install, "older.txt", "installed"), now);
            File.SetLastWriteTime(Write(update, "same.txt", "update"), now);
            File.SetLastWriteTime(Write(install, "same.txt", "installed"), now);
            // Both control files are empty, yet neither may be copied into the install folder.
            Write(update, "delete_list.txt", "");
            Write(update, "setup.ini", "");

            Run(PathFile(update));

            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "new.txt")));
            Assert.Equal("update", File.ReadAllText(Path.Combine(install, "newer.txt")));
            Assert.Equal("installed", File.ReadAllText(Path.Combine(install, "older.txt")));
            Assert.Equal("installed", File.ReadAllText(Path.Combine(install, "same.txt")));
            Assert.False(File.Exists(Path.Combine(install, "delete_list.txt")));
            Assert.False(File.Exists(Path.Combine(install, "setup.ini")));
        }

        [Fact]
        public void DeletesListedFilesInsideTheInstallationFolderOnly()
        {
            var old = Write(install, "sub/old.txt", "old");
            var outside = Write(root, "outside.txt", "outside");
            // The second entry climbs out of the install folder with "..", so that file must
            // survive.
            Write(update, "delete_list.txt", "sub\\old.txt\r\n..\\outside.txt\r\n");

            Run(PathFile(update));

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public void MirrorsNestedSubfolders()
        {
            Write(update, "a/b/c.txt", "c");
            // A delete_list.txt inside a subfolder is still a control file and must not be
            // mirrored.
            Write(update, "a/delete_list.txt", "c.txt");

            Run(PathFile(update));

            Assert.Equal("c", File.ReadAllText(Path.Combine(install, "a/b/c.txt")));
            Assert.False(File.Exists(Path.Combine(install, "a/delete_list.txt")));
        }

        [Fact]
        public void RegistersNewPluginAndSubfolderFilesNamedInSetupIni()
        {
            Write(update, "LanrinixPower.plg", "plg");
            Write(update, "setup.ini", "reg.dll\r\ntop.dll\r\n");
            Write(update, "sub/reg.dll", "reg");
            Write(update, "top.dll", "top");

            Run(PathFile(update));

            // top.dll is named in setup.ini but sits at the top level, so it is expected not to be
            // registered.
            var registered = new[] { Path.Combine(install, "LanrinixPower.plg"), Path.Combine(install, "sub/reg.dll") };
            Assert.Equal(registered, File.ReadAllLines(Log));

            // On the second run nothing is new, so the log must not gain duplicate entries.
            Run(PathFile(update));

            Assert.Equal(registered, File.ReadAllLines(Log));
        }

        [Fact]
        public void UpdatesFromRememberedSourceDirWithoutArgument()
        {
            Write(update, "new.txt", "new");
            Write(Path.Combine(root, "registry/LocalMachine/software/lanrinixsoft/lanrinixpower"), "values.xml",
                "<values><value name=\"SourceDir\" type=\"string\">" + update + "</value></values>");

            Run();

            Assert.True(File.Exists(Path.Combine(install, "new.txt")));
        }

        [Fact]
        public void ReportsWrongPathFileAndMissingUpdateFolder()
        {
            Write(update, "new.txt", "new");

            // The first run names a path file that does not exist, and the second names a path
            // file that points at a missing folder.
            Assert.Contains("Неправильно задан файл", Run(Path.Combine(root, "none.txt")));
            Assert.Contains("Не найдена папка c обновлениями", Run(PathFile(Path.Combine(root, "none"))));
            Assert.Empty(Directory.GetFileSystemEntries(install));
        }
    }
}
