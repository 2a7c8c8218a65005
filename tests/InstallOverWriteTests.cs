/*
 * Runs the update installer as its own Mono process on a zip built in the test. It then checks
 * that the zip's content was unpacked into the folder of the program path it was given. It also
 * checks that the version was written to the current user's registry, which Mono keeps as files
 * under HOME.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Tests
{
    public class InstallOverWriteTests
    {
        [Fact]
        public void UpdateIsUnzippedIntoTheInstallFolderAndTheVersionWritten()
        {
            // One fresh root per run holds the install folder, the staged files, the zip and the
            // registry, and also serves as HOME.
            string root = Path.Combine(Path.GetTempPath(), "iow-" + Guid.NewGuid().ToString("N"));
            string install = Path.Combine(root, "install folder");
            string staged = Path.Combine(root, "staged");
            Directory.CreateDirectory(install);
            Directory.CreateDirectory(Path.Combine(staged, "Icon"));
            File.WriteAllText(Path.Combine(staged, "Icon", "new.txt"), "version 2.5");
            string zip = Path.Combine(root, "update.zip");
            ZipFile.CreateFromDirectory(staged, zip);
            string exe = Path.Combine(install, "ZalneRio.exe");
            File.WriteAllText(exe, "old");
            // The installed program made this key; Mono keeps HKCU under $HOME/.mono/registry.
            string key = Path.Combine(root, ".mono", "registry", "CurrentUser", "software", "zalnerio", "lite");
            Directory.CreateDirectory(key);

            // The arguments are the installer, the percent-escaped zip and program paths, the
            // version 2.5 and true, with each path quoted; the install folder's name contains a
            // space.
            var start = new ProcessStartInfo("mono", string.Join(" ", Quote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallOverWrite.exe")),
                Quote(Uri.EscapeDataString(zip)), Quote(Uri.EscapeDataString(exe)), "2.5", "true"));
            start.UseShellExecute = false;
            // HOME points Mono's registry at the test root, where the key was made above; with
            // DISPLAY removed, the installer runs with no display.
            start.EnvironmentVariables["HOME"] = root;
            start.EnvironmentVariables.Remove("DISPLAY");
            using (var process = Process.Start(start))
                Assert.True(process.WaitForExit(60000));

            Assert.Equal("version 2.5", File.ReadAllText(Path.Combine(install, "Icon", "new.txt")));
            // The key's values.xml must hold a value named version set to 2.5.
            string values = File.ReadAllText(Path.Combine(key, "values.xml"));
            Assert.Contains("name=\"version\"", values);
            Assert.Contains(">2.5<", values);
        }

        static string Quote(string s)
        {
            return "\"" + s + "\"";
        }
    }
}
