/*
 * Runs WebBot.exe as a separate mono process for each test, from a fresh temporary folder holding
 * its own copy of the executable, while a background thread serves three fixed pages on a free
 * loopback port. Tests feed WebBot by dropping a "42.dat" file of "number|address" lines, then
 * poll for the "42_N.dat" outputs for up to 30 seconds each. Dispose kills a process that is still
 * running, closes the listener and deletes the folder. One test saves and restores a per-user
 * registry value around its two runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace WebBot.Tests
{
    /// <summary>
    /// Runs the built WebBot.exe under mono as its own process, from a fresh folder that is its
    /// StartupPath, with pages served on 127.0.0.1 by the test itself.
    /// </summary>
    public class WebBotTests : IDisposable
    {
        #region OUTILS
        const string CLE = @"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        /// <summary>
        /// The random suffix gives every test object its own folder, so files written during one
        /// test never appear in another.
        /// </summary>
        readonly string DOSSIER = Path.Combine(Path.GetTempPath(), "webbot-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener SERVEUR = new HttpListener();
        readonly Dictionary<string, string> PAGES = new Dictionary<string, string>
        { { "/a.html", "<html>A</html>" }, { "/b.html", "<html>B</html>" }, { "/c.html", "<html>C</html>" } };
        readonly string ADRESSE;
        Process WEBBOT;

        public WebBotTests()
        {
            Directory.CreateDirectory(DOSSIER);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebBot.exe"), Path.Combine(DOSSIER, "WebBot.exe"));
            // Port 0 lets the system pick a free port; the TcpListener is stopped straight away so
            // that HttpListener can bind that same port.
            TcpListener LIBRE = new TcpListener(IPAddress.Loopback, 0);
            LIBRE.Start();
            ADRESSE = "http://127.0.0.1:" + ((IPEndPoint)LIBRE.LocalEndpoint).Port + "/";
            LIBRE.Stop();
            SERVEUR.Prefixes.Add(ADRESSE);
            SERVEUR.Start();
            new Thread(SERVIR) { IsBackground = true }.Start();
        }

        void SERVIR()
        {
            while (SERVEUR.IsListening)
            {
                HttpListenerContext C;
                // GetContext throws once Dispose closes the listener, and returning ends this
                // background thread.
                try { C = SERVEUR.GetContext(); } catch { return; }
                string PAGE;
                // For an unknown path PAGE stays null, so the 404 response goes out with an empty
                // body through the ?? "" below.
                if (!PAGES.TryGetValue(C.Request.Url.AbsolutePath, out PAGE)) C.Response.StatusCode = 404;
                byte[] OCTETS = Encoding.UTF8.GetBytes(PAGE ?? "");
                C.Response.ContentType = "text/html; charset=utf-8";
                C.Response.OutputStream.Write(OCTETS, 0, OCTETS.Length);
                C.Response.Close();
            }
        }

        string FICHIER(string NOM) { return Path.Combine(DOSSIER, NOM); }

        void LANCER(string ARGUMENTS)
        {
            ProcessStartInfo INFO = new ProcessStartInfo("mono", ARGUMENTS) { WorkingDirectory = DOSSIER, UseShellExecute = false };
            // MONO_IOMAP=all makes Mono match paths without regard to case and accept backslashes,
            // so Windows-style paths inside WebBot resolve here.
            INFO.EnvironmentVariables["MONO_IOMAP"] = "all";
            WEBBOT = Process.Start(INFO);
        }

        /// <summary>
        /// Returns as soon as the condition holds or after 30 seconds, without reporting which
        /// happened, so a timeout surfaces as a failing assert in the caller.
        /// </summary>
        static void ATTENDRE(Func<bool> CONDITION)
        {
            Stopwatch CHRONO = Stopwatch.StartNew();
            while (!CONDITION() && CHRONO.Elapsed.TotalSeconds < 30) Thread.Sleep(100);
        }

        string CONTENU(string NOM)
        {
            string TEXTE = null;
            // Read errors while the file is missing or still being written are swallowed, and an
            // empty file counts as not ready; after the timeout TEXTE may still be null.
            ATTENDRE(() => { try { TEXTE = File.ReadAllText(FICHIER(NOM)); } catch { } return !string.IsNullOrEmpty(TEXTE); });
            return TEXTE;
        }

        // Written aside then renamed, so that WebBot never reads half a file.
        void ECRIRE_RECHERCHE(params string[] LIGNES)
        {
            File.WriteAllLines(FICHIER("42.tmp"), LIGNES);
            File.Move(FICHIER("42.tmp"), FICHIER("42.dat"));
        }

        public void Dispose()
        {
            if (WEBBOT != null && !WEBBOT.HasExited) WEBBOT.Kill();
            SERVEUR.Close();
            try { Directory.Delete(DOSSIER, true); } catch { }
        }
        # endregion

        #region TESTS
        [Fact]
        public void START_WITHOUT_ID_RETURNS_AND_SETS_EMULATION_ONCE()
        {
            object ANCIENNE;
            // The previous value is kept and removed so the first run starts without it; passing
            // false stops DeleteValue from throwing when the value is absent.
            using (RegistryKey X = Registry.CurrentUser.CreateSubKey(CLE)) { ANCIENNE = X.GetValue("WebBot.exe"); X.DeleteValue("WebBot.exe", false); }
            try
            {
                LANCER("WebBot.exe");
                Assert.True(WEBBOT.WaitForExit(60000));
                Assert.Equal(0, WEBBOT.ExitCode);
                // With no ID argument the process must exit without writing any file beside its
                // own executable.
                Assert.Equal(new[] { FICHIER("WebBot.exe") }, Directory.GetFiles(DOSSIER));
                // The stand-in engine reports the major version of System.dll, 4 under Mono: code 7000.
                using (RegistryKey X = Registry.CurrentUser.OpenSubKey(CLE, true))
                {
                    Assert.Equal(7000, X.GetValue("WebBot.exe"));
                    // A different value is planted so the second run can show that an existing
                    // value is left alone.
                    X.SetValue("WebBot.exe", 1234, RegistryValueKind.DWord);
                }
                LANCER("WebBot.exe");
                Assert.True(WEBBOT.WaitForExit(60000));
                using (RegistryKey X = Registry.CurrentUser.OpenSubKey(CLE))
                    Assert.Equal(1234, X.GetValue("WebBot.exe"));
            }
            finally
            {
                using (RegistryKey X = Registry.CurrentUser.CreateSubKey(CLE))
                    if (ANCIENNE == null) X.DeleteValue("WebBot.exe", false); else X.SetValue("WebBot.exe", ANCIENNE, RegistryValueKind.DWord);
            }
        }

        [Fact]
        public void DOWNLOAD_SAVES_EACH_PAGE_AND_DELETES_SEARCH_FILE()
        {
            LANCER("WebBot.exe 42");
            ECRIRE_RECHERCHE("1|" + ADRESSE + "a.html", "2|" + ADRESSE + "b.html");
            Assert.Equal("<html>A</html>", CONTENU("42_1.dat"));
            Assert.Equal("<html>B</html>", CONTENU("42_2.dat"));
            Assert.False(File.Exists(FICHIER("42.dat")));
        }

        [Fact]
        public void SECOND_FILE_QUEUES_ONLY_NUMBERS_FROM_THE_HIGHEST_UP()
        {
            LANCER("WebBot.exe 42");
            ECRIRE_RECHERCHE("0|" + ADRESSE + "c.html", "1|" + ADRESSE + "a.html", "2|" + ADRESSE + "b.html");
            Assert.Equal("<html>B</html>", CONTENU("42_2.dat"));
            // File.Move would throw if 42.dat were still present, so the next search file waits
            // until WebBot has deleted this one.
            ATTENDRE(() => !File.Exists(FICHIER("42.dat")));
            // Same length as the first file.
            ECRIRE_RECHERCHE("1|" + ADRESSE + "c.html", "2|" + ADRESSE + "c.html", "3|" + ADRESSE + "c.html");
            Assert.Equal("<html>C</html>", CONTENU("42_3.dat"));
            // Entry 2, equal to the previous highest number, is fetched again and now holds C,
            // while entry 1 is below it and keeps A.
            Assert.Equal("<html>C</html>", File.ReadAllText(FICHIER("42_2.dat")));
            Assert.Equal("<html>A</html>", File.ReadAllText(FICHIER("42_1.dat")));
        }

        [Fact]
        public void BAD_ENTRY_IS_SKIPPED_AND_QUEUE_KEEPS_MOVING()
        {
            LANCER("WebBot.exe 42");
            // The blank line, the bad address and the non-numeric number must not stop entry 6;
            // entry 5 leaves no file.
            ECRIRE_RECHERCHE("4|" + ADRESSE + "a.html", "", "5|not an address", "x|" + ADRESSE + "b.html", "6|" + ADRESSE + "a.html");
            Assert.Equal("<html>A</html>", CONTENU("42_6.dat"));
            Assert.True(File.Exists(FICHIER("42_4.dat")));
            Assert.False(File.Exists(FICHIER("42_5.dat")));
        }
        # endregion
    }
}
