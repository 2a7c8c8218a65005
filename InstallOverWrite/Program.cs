/*
 * Updates an installed application in place by unzipping the archive named in the first argument
 * into the folder of the file named in the second. It then writes the third argument as the
 * version value under the current user's registry key, shows a message, and starts the fourth
 * argument. The first two arguments arrive URI-escaped and are unescaped before use. Any
 * exception, including too few arguments, is logged to the event log and sets exit code 1.
 */
namespace InstallOverWrite
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using Microsoft.Win32;

    internal class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                EventLog.WriteEntry("ZalneRio Console - Process name", Process.GetCurrentProcess().ProcessName);
                EventLog.WriteEntry("ZalneRio Console", args[0]);
                EventLog.WriteEntry("ZalneRio Console", args[1]);

                EventLog.WriteEntry("ZalneRio Console", Uri.UnescapeDataString(args[0]));
                EventLog.WriteEntry("ZalneRio Console", Uri.UnescapeDataString(args[1]));
                string installedFilePath = Uri.UnescapeDataString(args[1]);
                FileInfo installedFile = new FileInfo(installedFilePath);
                // Only the folder of the installed file is used, and the archive is extracted
                // there.
                Zipping.UnzipFiles(Uri.UnescapeDataString(args[0]), installedFile.DirectoryName);
                string registryPath = @"Software\ZalneRio\Lite\";

                EventLog.WriteEntry("ZalneRio Console", "Before Registry");
                RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, true);
                EventLog.WriteEntry("ZalneRio Console", "After Registry");

                if (key == null)
                {
                    // A missing key is only logged, and the success message and process start
                    // still follow.
                    EventLog.WriteEntry("ZalneRio Failed", "I Could not able to find registry");
                }
                else
                {
                    key.SetValue("version", args[2]);
                    key.Close();
                }

                EventLog.WriteEntry("ZalneRio Sucess", "Success");
                // MessageBox.Show blocks, so args[3] starts only after the user closes the dialog.
                MessageBox.Show(string.Format("New version {0} updated successfully", args[2]));

                Process.Start(args[3]);
                
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("ZalneRio Console Ex", ex.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
