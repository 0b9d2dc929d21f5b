/*
 * Configures an Installer with fixed installer paths, registry display names, candidate publishers
 * and target versions for two programs, then runs a single install pass.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using EpsBHOInstaller;


namespace EpsBHOInstallerBizFiletype
{
    class Program
    {
        //デフォルトファイル名（パスが無い場合、カレントフォルダを参照する）
        private const string BHO_INSTALLER_PATH = @".\bin\EpsGetCertBHOSetup.msi";
        private const string EBID_INSTALLER_PATH = @".\bin\eps-biz-setup.exe";

        /// <summary>
        /// Must equal the registry DisplayName exactly, since getInstalledVersion compares with
        /// Equals.
        /// </summary>
        private const string BHO_DISPLAY_NAME = "調達ポータル・電子調達システムプラグイン";
        private const string EBID_DISPLAY_NAME = "電子調達システム用プログラム";

        //調達ポータル・電子調達システムプラグイン
        private const string BHO_DISPLAY_VERSION = "1.2.0.1";

        //電子調達システム用プログラム
        private const string EBID_DISPLAY_VERSION = "2.3.0000";
        /// <summary>
        /// Set to true, so the second program is also version-checked and installed when newer.
        /// </summary>
        private const bool EBID_INSTALL_FLAG = true;


        static void Main(string[] args)
        {
            Installer installer = new Installer();
            installer.bhoInstallerPath = BHO_INSTALLER_PATH;
            installer.ebidInstallerPath = EBID_INSTALLER_PATH;

            installer.bhoDiaplayName = BHO_DISPLAY_NAME;
            installer.ebidDiaplayName = EBID_DISPLAY_NAME;
            // Publishers are tried in list order until one yields an installed version; a repeated
            // entry only repeats the same lookup.
            installer.bhoPublisherList = new List<string> { "Ministry of Internal Affairs and Communications", "Ministry of Internal Affairs and Communications", "Digital Agency, Government of Japan" };
            installer.ebidPublisherList = new List<string> { "Ministry of Internal Affairs and Communication", "電子調達システム", "Digital Agency, Government of Japan" };

            installer.bhoDiaplayVersion = BHO_DISPLAY_VERSION;
            installer.ebidDiaplayVersion = EBID_DISPLAY_VERSION;
            installer.ebidInstallFlag = EBID_INSTALL_FLAG;

            // All messages and errors appear as dialogs inside execInstall; Main does not see
            // installer exit codes.
            installer.execInstall();
        }
    }
}
