/*
 * Runs Installer.execInstall on shell scripts that the tests write. Each script appends its own
 * name to installers.log and exits with a chosen code, and the log's lines show which installers
 * ran and in what order. Uninstall entries are written under HKLM with unique names so that
 * installed versions and publishers can be simulated. Parallel test runs are switched off because
 * each test changes the process-wide current directory and the shared registry. xUnit builds a new
 * instance per test, so every test gets its own temporary directory, and Dispose removes it
 * together with the registry entries that test created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EpsBHOInstaller;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Installer.execInstall as the launcher runs it, with Uninstall entries in Mono's registry
    /// and installers that the test makes. msiexec is the stand-in in stubs/, on PATH.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Register writes under this key, and Dispose deletes below it.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Records the subkey names Register created, so Dispose deletes only those and no other
        /// Uninstall entries.
        /// </summary>
        private readonly List<string> entries = new List<string>();
        private readonly string dir = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured at field initialisation, before the constructor changes the current directory,
        /// so Dispose can restore it.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;

        public InstallerTests()
        {
            Directory.CreateDirectory(dir);
            // The scripts append to the relative path installers.log, and paths like .\plugin.msi
            // resolve from here, so both land in this test's directory.
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            foreach (string entry in entries)
            {
                // Passing false means a missing subkey does not throw during cleanup.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + @"\" + entry, false);
            }
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(dir, true);
        }

        [Fact]
        public void NothingInstalled_RunsMsiexecWithFullPathThenProgramInstaller()
        {
            File.WriteAllText(Path.Combine(dir, "plugin.msi"), "msi");
            MakeInstaller("program.exe", 0);
            // Gives relative paths. The expected log shows msiexec receiving the full path under
            // dir, while the program installer is run by name.
            Installer installer = NewInstaller(@".\plugin.msi", @".\program.exe");

            installer.execInstall();

            // Expects the plug-in first and the program installer second, since nothing is
            // registered.
            Assert.Equal(new[] { "msiexec /i " + Path.Combine(dir, "plugin.msi"), "program.exe" }, Log());
        }

        [Theory]
        [InlineData("1.2.0.1", "1.2.0.0")]
        // Versions compare by number: 10.0 is newer than 9.0.
        [InlineData("10.0.0.0", "9.0.0.0")]
        public void OlderPluginInstalled_ReinstallsAndSkipsCurrentProgram(string bundledVersion, string installedVersion)
        {
            File.WriteAllText(Path.Combine(dir, "plugin.msi"), "msi");
            string program = MakeInstaller("program.exe", 0);
            Installer installer = NewInstaller(Path.Combine(dir, "plugin.msi"), program);
            // The bundled version is newer than the installed one in both data rows, which selects
            // a reinstall rather than a fresh install.
            installer.bhoDiaplayVersion = bundledVersion;
            Register(installer.bhoDiaplayName, installedVersion, "Publisher");
            // The program is registered at the same version as ebidDiaplayVersion, with a
            // publisher in ebidPublisherList, so it is not run again.
            Register(installer.ebidDiaplayName, "2.3.0000", "Publisher");

            installer.execInstall();

            // Expects a single line: msiexec with the REINSTALL options, and no program.exe.
            Assert.Equal(new[] { "msiexec /i " + Path.Combine(dir, "plugin.msi") + " REINSTALL=ALL REINSTALLMODE=vomus" }, Log());
        }

        [Fact]
        public void FirstInstallerFails_SecondIsNotRun()
        {
            // The first script exits with 3, so execInstall stops before the second.
            Installer installer = NewInstaller(MakeInstaller("first.exe", 3), MakeInstaller("second.exe", 0));

            installer.execInstall();

            Assert.Equal(new[] { "first.exe" }, Log());
        }

        private void Register(string displayName, string version, string publisher)
        {
            // A GUID-based name keeps the subkey from clashing with real entries or with leftovers
            // from earlier runs.
            string entry = "test-" + Guid.NewGuid().ToString("N");
            entries.Add(entry);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + @"\" + entry))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", publisher);
            }
        }

        /// <summary>A shell script that logs its name to installers.log and exits with the code given.</summary>
        private string MakeInstaller(string name, int exitCode)
        {
            string path = Path.Combine(dir, name);
            // The script writes its name, then exits with exitCode, which the installer sees as
            // the process exit status.
            File.WriteAllText(path, "#!/bin/sh\necho " + name + " >> installers.log\nexit " + exitCode + "\n");
            // Mono takes the upper 16 bits as the Unix mode: 0x1ED is rwxr-xr-x.
            File.SetAttributes(path, (FileAttributes)unchecked((int)0x80000000 | (0x1ED << 16)));
            return path;
        }

        private Installer NewInstaller(string bhoPath, string ebidPath)
        {
            // Unique display names make sure that only entries from Register can match this
            // installer.
            string id = Guid.NewGuid().ToString("N");
            return new Installer
            {
                bhoInstallerPath = bhoPath,
                ebidInstallerPath = ebidPath,
                bhoDiaplayName = "plug-in " + id,
                ebidDiaplayName = "program " + id,
                bhoPublisherList = new List<string> { "Other", "Publisher" },
                ebidPublisherList = new List<string> { "Publisher" },
                bhoDiaplayVersion = "1.2.0.1",
                ebidDiaplayVersion = "2.3.0000",
                ebidInstallFlag = true
            };
        }

        private string[] Log()
        {
            string log = Path.Combine(dir, "installers.log");
            // Returns an empty array when no script ran, so assertions can expect an empty log.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }
    }
}
