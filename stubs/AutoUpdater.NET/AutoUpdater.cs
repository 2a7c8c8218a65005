// Stand-in for the AutoUpdater.NET library, which no registry serves, with the one member the
// window calls. It reads the appcast at the given address (<item><version/><url/></item>) and,
// when it names a newer version than the running program's, offers to open the download.
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static void Start(string appCastUrl)
        {
            if (string.IsNullOrEmpty(appCastUrl))
                return;
            new Thread(() =>
            {
                try
                {
                    XElement item = XDocument.Parse(new WebClient().DownloadString(appCastUrl)).Root;
                    Version available = new Version(item.Element("version").Value);
                    if (available > Assembly.GetEntryAssembly().GetName().Version
                        && MessageBox.Show("Version " + available + " is available. Download it now?", "Update", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        Process.Start(item.Element("url").Value);
                }
                catch (Exception)
                {
                    // No appcast, or none that can be read: nothing to offer.
                }
            }) { IsBackground = true }.Start();
        }
    }
}
