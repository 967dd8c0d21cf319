/*
 * Downloads a list of URLs for one search ID given as the first argument. A Windows Forms timer
 * polls <id>.dat beside the executable, queues its new "number|url" lines and deletes the file.
 * The main loop hands queued lines one at a time to the Navigateur whenever it is not busy. No
 * message loop is run, so the Application.DoEvents calls are what let the timer tick and the
 * browser raise its completion event.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

namespace WebBot
{
    class Program
    {
        #region VARIABLE
        public static string ID_RECHERCHE = string.Empty;
        public static bool ANALYSE_LOG = false;
        public static bool ERREUR_LOG= false;
        static string RECHERCHE_URL_FILE = string.Empty;
        static long RECHERCHE_URL_FILE_SIZE = 0;
        static StringCollection URL_ANALYSE = new StringCollection();
        static System.Windows.Forms.Timer TIMER_ANALYSE_FICHIER_URL = new System.Windows.Forms.Timer();
        static Navigateur NAVIGATEUR = new Navigateur();
        static int NAVIGATEUR_URL_COMPTEUR = 0;
        static bool CLOSE = false;
        # endregion
        
        #region MAIN
        [STAThread]
        static void Main(string[] args)
        {
            int VERSION;
            using(WebBrowser B = new WebBrowser())
                VERSION=B.Version.Major;

            // Maps the browser control's major version to the value written below. For example,
            // version 10 gives 10001, and anything below 8 gives 7000.
            int CODEDEMARRAGE;
            if (VERSION>=11)
                CODEDEMARRAGE=11001;
            else if (VERSION==10)
                CODEDEMARRAGE=10001;
            else if (VERSION==9)
                CODEDEMARRAGE=9999;  
            else if (VERSION==8)
                CODEDEMARRAGE=8888;
            else
                CODEDEMARRAGE=7000;        
              
            try { 
            using (RegistryKey CLE = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                // The value is keyed by this executable's name and only written when absent, so an
                // existing setting is kept; a registry failure is only logged.
                if (CLE.GetValue(Process.GetCurrentProcess().ProcessName + ".exe") == null)
                    CLE.SetValue(Process.GetCurrentProcess().ProcessName + ".exe", CODEDEMARRAGE, RegistryValueKind.DWord);
                     }
            } catch { if(ANALYSE_LOG) Console.WriteLine("[ERREUR MISE A JOUR BROWSER]");}

            if(args.Length==0)
            {
                if(ANALYSE_LOG) Console.WriteLine("[ID DE LA RECHERCHE NON PRESENTE DANS LES PARAMETTRES]");
                return;
            }
          
            ID_RECHERCHE=args[0];
            if(ANALYSE_LOG) Console.WriteLine("[INITIALISATION]");
            RECHERCHE_URL_FILE = Application.StartupPath + "\\" + ID_RECHERCHE+".dat";
            TIMER_ANALYSE_FICHIER_URL.Interval = 500;
            // A search ID containing "G" polls every 3000 ms instead of 500.
            if(ID_RECHERCHE.Contains("G")) TIMER_ANALYSE_FICHIER_URL.Interval=3000;
            TIMER_ANALYSE_FICHIER_URL.Tick += new EventHandler(ANALYSE_FICHIER_URL);
            TIMER_ANALYSE_FICHIER_URL.Start();
          
           

            if(ANALYSE_LOG)Console.WriteLine("[TELECHARGEMENT URL]");
            while (!CLOSE)
            {
                if (!NAVIGATEUR.IS_BUSY)
                {
                    if (URL_ANALYSE.Count!=0)
                    {
                        try
                        {
                            if(ANALYSE_LOG) Console.WriteLine("[TELECHARGEMENT DE " + URL_ANALYSE[0] + " ]");
                            // SET_URL traps its own errors, so a malformed line is still removed
                            // on the next line and cannot block the queue.
                            NAVIGATEUR.SET_URL(URL_ANALYSE[0]);
                            URL_ANALYSE.RemoveAt(0);
                        }catch{if(ERREUR_LOG) Console.WriteLine("[ERREUR] Suppression d'une URL dans URL_ANALYSE");}
                    }
                    else
                    {
                        if(ANALYSE_LOG)Console.WriteLine("[AUCUNE URL DISPONIBLE ]");
                    }
                }
                else
                {
                    if(ANALYSE_LOG)  Console.WriteLine("[NAVIGATEUR BUSY ]");
                }
     
                // Pumps pending messages; without this, neither the timer tick nor
                // DocumentCompleted would run on this thread. The sleep limits the loop to about
                // five passes a second.
                Application.DoEvents();
                Thread.Sleep(200);
            }
        }
        # endregion

        #region ANALYSE
        static void ANALYSE_FICHIER_URL(object sender, EventArgs e)
        {
            if (NAVIGATEUR.IS_BUSY) return;

            // Stopping the timer keeps a tick from re-entering this method through the DoEvents
            // call below; it restarts at the end whatever happened.
            TIMER_ANALYSE_FICHIER_URL.Stop();
            try
            {
                if(ANALYSE_LOG) Console.WriteLine("[OUVERTURE FICHIER ANALYSE URL : "+RECHERCHE_URL_FILE+"]");

                FileInfo F = new FileInfo(RECHERCHE_URL_FILE);
                
                // The file is re-read only when its length differs from the last recorded size, which
                // is 0 once the file has been deleted. If the file is missing, reading its length
                // throws, the outer catch logs it, and the timer restarts.
                if (RECHERCHE_URL_FILE_SIZE != F.Length)
                  {
                    if(ANALYSE_LOG) Console.WriteLine("[CHARGEMENT ANALYSE URL]");

                    string[] LIGNE=File.ReadAllLines(RECHERCHE_URL_FILE);

                    foreach(string L in LIGNE)
                    {
                        Application.DoEvents();

                        // A blank line, or one without a numeric prefix, is skipped.
                        int COMPTEUR;
                        if (!int.TryParse(L.Split('|')[0], out COMPTEUR)) continue;
                        if (COMPTEUR>=NAVIGATEUR_URL_COMPTEUR)
                        {
                            URL_ANALYSE.Add(L);
                             NAVIGATEUR_URL_COMPTEUR = COMPTEUR;
                             if(ANALYSE_LOG) Console.WriteLine("[ * AJOUT DE : " + L + " ] INDEX => "+NAVIGATEUR_URL_COMPTEUR.ToString());
                        }

                    }
                
                   
                    try
                    {
                        // Once read, the file is deleted so the next file of that name is read
                        // again.
                        File.Delete(RECHERCHE_URL_FILE);
                    }catch{if(ERREUR_LOG) Console.WriteLine("[ERREUR] Suppression de "+RECHERCHE_URL_FILE);}
                }
                else
                {
                    if(ANALYSE_LOG) Console.WriteLine("[ANALYSE URL SANS MODIFICATION : Sortie ]");
                }
                // After a successful delete the stored size becomes 0, so any new file with
                // content differs and is read.
                RECHERCHE_URL_FILE_SIZE = File.Exists(RECHERCHE_URL_FILE) ? F.Length : 0;

            }
            catch
            {if(ANALYSE_LOG)Console.WriteLine("[ECHEC CHARGEMENT ANALYSE URL: sortie ]");}

            TIMER_ANALYSE_FICHIER_URL.Start();

        }
        # endregion
    }
}
