/*
 * Installs a driver package on Windows by staging it in a temp folder and adding it to the system
 * through SetupCopyOEMInf. InstallDriver copies an INF, its catalog and an archive from the
 * application's base directory into a fixed temp subfolder, unpacks the archive there, passes the
 * staged INF to the setup API and reports the outcome on the console. It then lists the staged
 * files whose names contain "mchpwin".
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;

namespace AnalogueDriverInstall
{
    class Program
    {
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupCopyOEMInf
        (
           string SourceInfFileName,
           string OEMSourceMediaLocation,                  // optional
           OemSourceMediaType OEMSourceMediaType,
           OemCopyStyle CopyStyle,
           string DestinationInfFileName,                  // optional
           int DestinationInfFileNameSize,
           ref int RequiredSize,
           string DestinationInfFileNameComponent      // optional out param
        );

        private enum OemSourceMediaType
        {
            SPOST_NONE = 0,
            SPOST_PATH = 1,
            SPOST_URL = 2,
            SPOST_MAX = 3,
        }

        private enum OemCopyStyle
        {
            SP_COPY_NEWER = 0x00000004,
            SP_COPY_NEWER_ONLY = 0x00010000,
            SP_COPY_OEMINF_CATALOG_ONLY = 0x00040000  // don't copy INF--just catalog
        }

        [DllImport("newdev.dll", SetLastError = true)]
        public static extern   bool  UpdateDriverForPlugAndPlayDevices(
      IntPtr hwndParent,
      string HardwareId,
      string FullInfPath,
      uint InstallFlags,
      ref bool bRebootRequired
    );

        public static void InstallDriver()
        {
            int nRequiredSize = 0;
            // The base directory and the temp path both end with a separator, so plain string
            // concatenation builds valid file paths.
            string driverPath = AppDomain.CurrentDomain.BaseDirectory;
            string wrkFolder = Path.GetTempPath();
            Directory.CreateDirectory(wrkFolder + "mchp_install");
            wrkFolder = wrkFolder + "mchp_install\\";
            // Overwrite is enabled so that a rerun replaces the copies staged by an earlier run.
            File.Copy(driverPath + "mchpwinusb.inf", wrkFolder + "mchpwinusb.inf", true);
            File.Copy(driverPath + "mchpwinusb.cat", wrkFolder + "mchpwinusb.cat", true);
            File.Copy(driverPath + "addons.zip", wrkFolder + "addons.zip", true);

            try
            {
                // This throws if an extracted file already exists, as on a rerun; the catch prints
                // the message and installation continues with whatever is already staged.
                ZipFile.ExtractToDirectory(wrkFolder + "addons.zip", wrkFolder);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            string driverFile = wrkFolder + "mchpwinusb.inf";

            Console.WriteLine("File: " + driverFile);
            try
            {
                // A null destination buffer with size zero means no destination INF name is
                // returned, and nRequiredSize is never read afterwards.
                if (SetupCopyOEMInf(driverFile,
                        "",
                        OemSourceMediaType.SPOST_NONE,
                        OemCopyStyle.SP_COPY_NEWER,
                        null,
                        0,
                        ref nRequiredSize,
                        null) == false)
                {
                    // The error code must be read right after the failed call, before other calls
                    // can overwrite it; "X8" prints code 5 as 00000005.
                    int lastError = Marshal.GetLastWin32Error();
                    string win32Error = new Win32Exception(lastError).Message;
                    Console.WriteLine("Error installing driver file: " + lastError.ToString("X8") + " " + win32Error);
                    // Waits for Enter so the console result stays visible.
                    Console.ReadLine();
                }
                else
                {
                    Console.WriteLine("Driver installed ok");
                    Console.ReadLine();
                }
 
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            Console.WriteLine(wrkFolder);
            try
            {
                string[] fileEntries = Directory.GetFiles(wrkFolder);
                foreach (string fileName in fileEntries)
                {
                    // The match is case-sensitive and tests the full path, not just the file name.
                    if (fileName.Contains("mchpwin"))
                    {
                        Console.WriteLine(fileName);

                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        static void Main(string[] args)
        {

            InstallDriver();


        }
    }
}
