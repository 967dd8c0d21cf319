/*
 * Loads one page at a time in a WebBrowser control and saves its HTML to a file beside the
 * executable. SET_URL takes a "number|url" line, raises IS_BUSY and starts navigation. The
 * DocumentCompleted handler writes the page and lowers IS_BUSY, so a caller must wait for the flag
 * to clear before calling SET_URL again.
 */
using System;
using System.Windows.Forms;
using System.IO;


namespace WebBot
{
    class Navigateur
    {
        #region VARIABLE
         WebBrowser WEBBROWSER = new WebBrowser();
         string URL=string.Empty;
         string URL_NUMERO = string.Empty;
         public bool IS_BUSY = false;
        
        # endregion

        #region NAVIGATEUR
        public Navigateur()
        {
            WEBBROWSER.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(URL_TELECHARGEMENT);
            WEBBROWSER.ScriptErrorsSuppressed = true;
            WEBBROWSER.AllowNavigation = true;
        }
        public void SET_URL(string URL)
        {
            try
            {
                this.URL = URL.Split('|')[1];
                URL_NUMERO = URL.Split('|')[0];
                IS_BUSY = true;
                WEBBROWSER.Url = new Uri(this.URL);
                
            }
            catch { if(Program.ANALYSE_LOG) Console.WriteLine("[ERREUR SET_URL " + URL + " ]"); IS_BUSY = false; }
        }
        private void URL_TELECHARGEMENT(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // A page with frames completes once per frame: only the page itself is saved.
            if (e.Url != WEBBROWSER.Url) return;
            if(Program.ANALYSE_LOG)  Console.WriteLine("[ TELECHARGEMENT VALIDE DE " + URL + " ]");

            // Output is named <search id>_<number>.dat.
            string PATH = Application.StartupPath + "\\" + Program.ID_RECHERCHE + "_" + URL_NUMERO + ".dat";
            try
            {
                File.WriteAllText(PATH, WEBBROWSER.DocumentText);
            }
            catch { if(Program.ANALYSE_LOG) Console.WriteLine("[ERREUR FICHIER CONTENU " + PATH + " ]"); }

            // The flag is cleared even when the write failed.
            IS_BUSY = false;  

        }
        # endregion
    }
}
