// Stand-in for the Autoupdater.NET.Official package: reads an update feed
// (<item><version>…</version><url>…</url></item>), compares its version with the entry assembly's
// and reports the outcome through CheckForUpdateEvent. It has no form: ShowUpdateForm downloads the
// update, starts it and raises ApplicationExitEvent.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// AutoUpdater.NET checks this and starts the update itself; this stub never does, and
    /// ShowUpdateForm always downloads straight away.
    /// </summary>
    public enum Mode
    {
        Normal
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; }
        public string DownloadURL { get; set; }
    }

    public static class AutoUpdater
    {
        private static readonly HttpClient httpClient = new HttpClient();

        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

        public delegate void ApplicationExitEventHandler();

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static event ApplicationExitEventHandler ApplicationExitEvent;

        /// <summary>
        /// These options are only stored and nothing here reads them; in AutoUpdater.NET they shape
        /// the update dialog and error reporting.
        /// </summary>
        public static bool ShowRemindLaterButton { get; set; }
        public static bool ReportErrors { get; set; }
        public static bool ShowSkipButton { get; set; }
        public static bool Mandatory { get; set; }
        public static bool TopMost { get; set; }
        public static Mode UpdateMode { get; set; }

        public static void Start(string appCast)
        {
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Run(async () =>
            {
                var args = new UpdateInfoEventArgs();
                try
                {
                    XElement item = XDocument.Parse(await httpClient.GetStringAsync(appCast)).Descendants("item").First();
                    args.CurrentVersion = (string)item.Element("version");
                    args.DownloadURL = (string)item.Element("url");
                    args.IsUpdateAvailable = Version.Parse(args.CurrentVersion) > Assembly.GetEntryAssembly().GetName().Version;
                }
                catch (Exception)
                {
                    args.IsUpdateAvailable = false;
                }
                context.Post(state => CheckForUpdateEvent?.Invoke(args), null);
            });
        }

        /// <summary>
        /// AutoUpdater.NET shows a dialog here and downloads only after the user agrees; this stub
        /// shows nothing, downloads at once while blocking the caller, and starts the file.
        /// </summary>
        public static void ShowUpdateForm(UpdateInfoEventArgs args)
        {
            string fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(args.DownloadURL).LocalPath));
            File.WriteAllBytes(fileName, httpClient.GetByteArrayAsync(args.DownloadURL).GetAwaiter().GetResult());
            Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
            ApplicationExitEvent?.Invoke();
        }
    }
}
