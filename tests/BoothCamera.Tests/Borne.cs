/*
 * Starts the built BoothCamera.dll under dotnet on a loopback port with its own temporary folder,
 * and points STANDIN_CAMERA at the D750 subfolder, which exists only once images are copied in. A
 * test therefore chooses whether the camera is there at startup or is plugged later with Brancher.
 * The constructor blocks until the program reports the camera, answers /status.json, or exits.
 * Tests then use Get and the properties built on /status.json, poll with Attendre, and Dispose
 * kills the process and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace BoothCamera.Tests
{
    // Le programme construit, lancé comme le fait l'application de la borne, avec son propre dossier et
    // l'appareil de remplacement (stubs/) : un dossier D750 fait des images de stubs/camera.
    internal sealed class Borne : IDisposable
    {
        /// <summary>
        /// Sorted ordinally, as the stub sorts its folder, so Images[i] is the image that the i-th
        /// photo delivers.
        /// </summary>
        public static readonly string[] Images = ImagesDuDepot();
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        public readonly string Dossier = Directory.CreateTempSubdirectory("booth-").FullName;
        public readonly int Port;
        public readonly Process Programme;

        public Borne(bool branchee = true, int port = 0, params string[] args)
        {
            // Zero asks for a free port: PortLibre gets one from the OS and releases it so the
            // program can bind it.
            Port = port != 0 ? port : PortLibre();
            if (branchee) CopierImages();
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BoothCamera.dll"));
            foreach (string a in new[] { "--port", Port.ToString(), "--dir", Dossier }.Concat(args)) psi.ArgumentList.Add(a);
            // Set even when the camera is not plugged: the stub finds no camera until this folder
            // exists.
            psi.Environment["STANDIN_CAMERA"] = Path.Combine(Dossier, "D750");
            Programme = Process.Start(psi);
            // Exceptions raised while the program is not yet listening count as not ready.
            // HasExited also ends the wait, so a test can read the exit code.
            Attendre(() => Programme.HasExited || (branchee ? Camera == "D750" : Get("/status.json").Code == 200), 30);
        }

        // l'appareil est branché après le démarrage : le programme doit le trouver seul
        public void Brancher()
        {
            CopierImages();
            Attendre(() => Camera == "D750");
        }

        private void CopierImages()
        {
            string tmp = Path.Combine(Dossier, "_d750");
            Directory.CreateDirectory(tmp);
            foreach (string f in Images) File.Copy(f, Path.Combine(tmp, Path.GetFileName(f)));
            // The images are copied under another name and then moved, so the stub never sees a
            // D750 folder holding only part of them.
            Directory.Move(tmp, Path.Combine(Dossier, "D750"));
        }

        public (int Code, string Type, byte[] Corps) Get(string chemin, string entete = null, string valeur = null)
        {
            HttpRequestMessage m = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + Port + chemin);
            // Added without validation so that tests can set Host and Sec-Fetch-Site themselves.
            if (entete != null) m.Headers.TryAddWithoutValidation(entete, valeur);
            using (HttpResponseMessage r = Http.SendAsync(m).Result)
                return ((int)r.StatusCode, r.Content.Headers.ContentType?.MediaType, r.Content.ReadAsByteArrayAsync().Result);
        }

        public string Texte(string chemin) { return Encoding.UTF8.GetString(Get(chemin).Corps); }
        public JsonElement Status() { return JsonDocument.Parse(Get("/status.json").Corps).RootElement; }
        /// <summary>
        /// GetString gives null when the program reports a JSON null camera.
        /// </summary>
        public string Camera { get { return Status().GetProperty("camera").GetString(); } }
        public bool Visee { get { return Status().GetProperty("liveview").GetBoolean(); } }
        public string Derniere { get { return Texte("/?slc=get&param1=lastcaptured"); } }

        public string Journal
        {
            get
            {
                // Opened with read-write sharing so the log can be read while the program keeps it
                // open.
                using (FileStream f = new FileStream(Path.Combine(Dossier, "camera.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader r = new StreamReader(f)) return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Polls every 100 ms and treats a throwing condition as false. The test fails once the
        /// delay runs out.
        /// </summary>
        public static void Attendre(Func<bool> condition, int secondes = 10)
        {
            DateTime fin = DateTime.UtcNow.AddSeconds(secondes);
            while (DateTime.UtcNow < fin)
            {
                try { if (condition()) return; } catch (Exception) { }
                Thread.Sleep(100);
            }
            Assert.Fail("toujours pas au bout de " + secondes + " s");
        }

        private static int PortLibre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string[] ImagesDuDepot()
        {
            // Walks up from the test binaries until a folder holding stubs/camera is found.
            string d = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs", "camera"))) d = Path.GetDirectoryName(d);
            string[] images = Directory.GetFiles(Path.Combine(d, "stubs", "camera"), "*.jpg");
            Array.Sort(images, StringComparer.Ordinal);
            return images;
        }

        public void Dispose()
        {
            // Errors are ignored so that cleanup never fails a test. The process is stopped before
            // its folder is deleted.
            try { if (!Programme.HasExited) { Programme.Kill(); Programme.WaitForExit(); } } catch (Exception) { }
            try { Directory.Delete(Dossier, true); } catch (Exception) { }
        }
    }
}
