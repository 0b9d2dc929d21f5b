/*
 * Decides whether two programs need installing by comparing target versions with what the Windows
 * uninstall registry reports, then runs their installers in order. execInstall checks that the
 * installer files exist and looks up installed versions through getInstalledVersion, which filters
 * a list read once from the registry and cached in appList. It then compares those versions with
 * the targets using compareVersion. The second program is installed only when its flag is set, its
 * target is newer, and the first step was either not needed or exited with code 0. Problems are
 * reported to the user through message boxes rather than thrown.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EpsBHOInstaller
{
    public class Installer
    {
        /// <summary>
        /// Filled on the first call to getUninstallAppList and reused afterwards, so registry
        /// changes made later by an installer are not seen by this instance.
        /// </summary>
        private List<UninstallApp> appList = null;
        public string bhoInstallerPath { get; set; }
        public string ebidInstallerPath { get; set; }
        public string bhoDiaplayName { get; set; }
        public string ebidDiaplayName { get; set; }
        public List<string> bhoPublisherList { get; set; }
        public List<string> ebidPublisherList { get; set; }
        public string bhoDiaplayVersion { get; set; }
        public string ebidDiaplayVersion { get; set; }
        /// <summary>
        /// When false, the second installer file is not checked and the second program is never
        /// installed.
        /// </summary>
        public bool ebidInstallFlag { get; set; }

        public void execInstall()
        {
            string installedBHOVersion = "";
            string installedEBIDVersion = "";

            //インストーラファイルの存在確認
            if (!File.Exists(bhoInstallerPath))
            {
                MessageBox.Show("インストールに必要なファイルが見つかりません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (ebidInstallFlag && !File.Exists(ebidInstallerPath))
            {
                MessageBox.Show("インストールに必要なファイルが見つかりません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            //インストール済みバージョン取得
            foreach (var pub in bhoPublisherList)
            {
                installedBHOVersion = this.getInstalledVersion(bhoDiaplayName, pub);
                if (!installedBHOVersion.Equals(""))
                {
                    break;
                }
            }
            foreach (var pub in ebidPublisherList)
            {
                installedEBIDVersion = getInstalledVersion(ebidDiaplayName, pub);
                if (!installedEBIDVersion.Equals(""))
                {
                    break;
                }
            }

            bool isBhoNew = (compareVersion(this.bhoDiaplayVersion, installedBHOVersion) > 0);
            bool isEbidNew = ebidInstallFlag && (compareVersion(this.ebidDiaplayVersion, installedEBIDVersion) > 0);

            // Reached when neither program is newer, including when an installed version is higher
            // than the target.
            if (!isBhoNew && !isEbidNew)
            {
                MessageBox.Show("既にインストールされています。", "通知", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            //インストール実行
            int bhoStatus = 0;
            if (isBhoNew)
            {
                // A found version switches an MSI install to reinstall mode in execInstaller; the
                // second installer is always started without that flag.
                bool installed = !String.IsNullOrEmpty(installedBHOVersion);
                bhoStatus = execInstaller(bhoInstallerPath, installed);
            }
            if (isEbidNew && bhoStatus == 0)
            {
                execInstaller(ebidInstallerPath, false);
            }

        }

        /// <summary>
        /// Runs one installer and blocks until it exits, returning its exit code, or -1 after
        /// showing the exception message if starting or waiting fails.
        /// </summary>
        private int execInstaller(string installerPath,bool installed)
        {
            try
            {
                Process prc = new Process();

                //MSIファイルの場合、msiexec.exeでインストール実行
                if (installerPath.EndsWith(".exe"))
                {
                    prc.StartInfo.FileName = Path.GetFullPath(installerPath);
                }
                else
                {
                    // The full path, resolved against the current directory, is quoted so a path
                    // with spaces stays one argument.
                    prc.StartInfo.Arguments = "/i \"" + Path.GetFullPath(installerPath) + "\"";

                    //すでにインストールされているとき、REINSTALLオプションで上書き実行
                    if (installed)
                    {
                        // Tells Windows Installer to reinstall all features of the product already
                        // present, using the listed reinstall mode flags, instead of treating it
                        // as a new install.
                        prc.StartInfo.Arguments += " REINSTALL=ALL REINSTALLMODE=vomus";
                    }

                    prc.StartInfo.FileName = "msiexec";
                }

                prc.Start();
                prc.WaitForExit();
                int exitCode = prc.ExitCode;
                prc.Close();

                return exitCode;

            }
            catch (Exception e)
            {
                MessageBox.Show("エラーが発生しました。\n" + e.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }
        }


        /// <summary>
        /// Collects every entry under both the native and the 32-bit (Wow6432Node) uninstall keys
        /// of HKEY_LOCAL_MACHINE; a key that cannot be opened is skipped.
        /// </summary>
        private List<UninstallApp> getUninstallAppList()
        {
            if (appList == null)
            {
                List<UninstallApp> list = new List<UninstallApp>();
                foreach (string keyname in new string[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"})
                {
                    RegistryKey regInstalled = Registry.LocalMachine.OpenSubKey(keyname, false);
                    if (regInstalled != null)
                    {
                        foreach (string sname in regInstalled.GetSubKeyNames())
                        {
                            UninstallApp app = new UninstallApp();
                            RegistryKey r = Registry.LocalMachine.OpenSubKey(keyname + @"\" + sname, false);
                            string displayName = GetValue(r, "DisplayName");
                            // Entries without a DisplayName fall back to their subkey name, so
                            // they can still be matched by name.
                            app.DisplayName = (displayName != "" ? displayName : sname);
                            app.DisplayVersion = GetValue(r, "DisplayVersion");
                            app.Publisher = GetValue(r, "Publisher");
                            list.Add(app);
                            r.Close();
                        }
                        regInstalled.Close();
                    }
                }
                appList = list;
            }

            return appList;
        }

        /// <summary>
        /// A missing value becomes an empty string, so callers can use Equals and CompareTo without
        /// null checks.
        /// </summary>
        private string GetValue(RegistryKey key, string name)
        {
            object value = key.GetValue(name);
            if (value != null)
            {
                return value.ToString();
            }
            return string.Empty;

        }
        
        /// <summary>
        /// Versions compare part by part as numbers (10.0 is newer than 9.0); one that is not a
        /// version, such as "" for nothing installed, compares as text.
        /// </summary>
        private static int compareVersion(string version, string other)
        {
            Version v1, v2;
            if (Version.TryParse(version, out v1) && Version.TryParse(other, out v2))
            {
                return v1.CompareTo(v2);
            }
            return version.CompareTo(other);
        }

        /// <summary>
        /// Matches name and publisher with exact, case-sensitive comparison and returns the version
        /// of the first match in registry order, or "" when there is no match.
        /// </summary>
        public string getInstalledVersion(string appName, string publisher) {
            List<UninstallApp> list = getUninstallAppList().Where(
                x => x.DisplayName.Equals(appName) && x.Publisher.Equals(publisher)
            ).ToList();

            if(list.Count > 0)
            {
                return list[0].DisplayVersion;
            }

            return string.Empty;
        }

    }

    /// <summary>
    /// One uninstall entry as read by getUninstallAppList.
    /// </summary>
    class UninstallApp
    {

        public string DisplayName { get; set; }

        public string DisplayVersion { get; set; }

        public string InstallDate { get; set; }

        public string Publisher { get; set; }
    }
}
