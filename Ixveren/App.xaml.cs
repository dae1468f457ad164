/*
 * Lets the application start only when a usable FTDI D2XX driver is present. Application_Startup
 * asks CheckDriverInstalled, and shows the main window only if it returns true. The check loads
 * ftd2xx.dll through kernel32, reads the loaded module's full path, compares that file's product
 * version with a minimum, then frees the module. If no suitable driver is found, the user is told,
 * the bundled installer is started elevated, and the application shuts down.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using FTD2XX_NET;
using log4net;
using Ixveren.SmartTuner.UI;

namespace Ixveren
{
    public partial class App
    {
        // From https://msdn.microsoft.com/en-us/library/windows/desktop/ms684175(v=vs.85).aspx
        [DllImport("kernel32", SetLastError=true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError=true)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32", SetLastError=true)]
        static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename, [In] [MarshalAs(UnmanagedType.U4)] int nSize);

        private static readonly ILog log = LogManager.GetLogger(typeof(App));

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            log.Debug("Application startup");

            if (CheckDriverInstalled())
            {
                MainWindow window = new MainWindow();
                window.Show();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        private static bool CheckDriverInstalled()
        {
            // The installer path is resolved next to the executing assembly, not from the working
            // directory.
            var installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var driverDLL = "ftd2xx.dll";
            var driverInstaller = Path.Combine(installDir, "CDM21228_Setup.exe");

            var minAcceptableVersion = new Version("2.12.00");

            log.Info("installDir: " + installDir);
            log.Info("driverDLL: " + driverDLL);
            log.Info("driverInstaller: " + driverInstaller);

            var driverInstallNeeded = true;

            // See if there's a driver loaded already and in good condition
            var inst = LoadLibrary(driverDLL);
            // LoadLibrary searches the normal DLL search path, and a zero handle means no driver
            // could be loaded, so driverInstallNeeded stays true.
            if (inst != IntPtr.Zero)
            {
                log.Info("Driver found");
                // 260 is the Windows MAX_PATH, and GetModuleFileName truncates a longer path to
                // fit.
                var buffer = new StringBuilder(260);
                GetModuleFileName(inst, buffer, buffer.Capacity);

                var fileVersion = FileVersionInfo.GetVersionInfo(buffer.ToString());
                if (new Version(fileVersion.ProductVersion.Replace(", ", ".")) >= minAcceptableVersion)
                {
                    driverInstallNeeded = false;
                }
                else
                {
                    log.Info("Found driver too old, installing newer");
                }

                // Clean up
                FreeLibrary(inst);
            }
            // Install driver if nothing compatible installed
            if (driverInstallNeeded)
            {
                // MessageBox.Show blocks, so the installer starts only after the user dismisses
                // this message.
                MessageBox.Show("Before running QualaTra, you must install the drivers for the coding board, and plug it in.");
                // The "runas" verb prompts for elevation and only works with shell execute. A declined
                // prompt or a missing installer throws; the program still shuts down.
                try
                {
                    Process.Start(new ProcessStartInfo(driverInstaller) { UseShellExecute = true, Verb = "runas" });
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    log.Error("Driver installer not started: " + ex.Message);
                }
                // Shutdown runs whether or not the installer started, and the false result keeps
                // the main window from being created.
                Current.Shutdown();
            }
            return !driverInstallNeeded;
        }
    }
}
