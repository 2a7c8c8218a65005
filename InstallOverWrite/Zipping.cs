/*
 * Extracts every entry of a zip archive into a target directory with SharpZipLib's FastZip, using
 * no name filter.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace InstallOverWrite
{
    public class Zipping
    {
        public static void UnzipFiles(string zipFileName, string targetDir)
        {
            FastZip fastZip = new FastZip();
            string fileFilter = null;
            fastZip.ExtractZip(zipFileName, targetDir, fileFilter);
        }

    }
}
