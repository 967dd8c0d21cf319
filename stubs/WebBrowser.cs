// STAND-IN: plain replacement for the browser engine, which this machine lacks (Mono's own
// WebBrowser needs libgluezilla). It downloads the page with the framework's WebClient and raises
// DocumentCompleted from the message loop, as the real control does. Compiled only off Windows.
using System;
using System.Net;
using System.Windows.Forms;

namespace WebBot
{
    class WebBrowser : IDisposable
    {
        #region VARIABLE
        public event WebBrowserDocumentCompletedEventHandler DocumentCompleted;
        public bool ScriptErrorsSuppressed { get; set; }
        public bool AllowNavigation { get; set; }
        public string DocumentText { get; private set; }
        public Version Version { get { return typeof(WebClient).Assembly.GetName().Version; } }
        # endregion

        #region NAVIGATION
        Uri URL_CHARGEE;
        public Uri Url
        {
            get { return URL_CHARGEE; }
            set
            {
                using (WebClient CLIENT = new WebClient())
                    DocumentText = CLIENT.DownloadString(value);
                URL_CHARGEE = value;
                Timer TIMER = new Timer();
                TIMER.Interval = 1;
                TIMER.Tick += delegate
                {
                    TIMER.Stop();
                    if (DocumentCompleted != null) DocumentCompleted(this, new WebBrowserDocumentCompletedEventArgs(value));
                };
                TIMER.Start();
            }
        }

        public void Dispose() { }
        # endregion
    }
}
