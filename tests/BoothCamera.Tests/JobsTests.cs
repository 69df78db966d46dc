/*
 * Each test starts its own Borne, with its own process, port and folder. It drives the program
 * over HTTP and checks the replies, /status.json, the files in the folder and camera.log. Live
 * view, focus and captures finish after the request returns, so results are polled with
 * Borne.Attendre instead of being read at once. Photo contents are compared with Borne.Images,
 * which relies on the stub delivering the folder's images in name order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace BoothCamera.Tests
{
    // Un test par travail du programme, par HTTP sur le programme lancé, puis les cas d'erreur.
    public class JobsTests
    {
        /// <summary>
        /// Starts without a camera: the status shows a null camera and no photos, and requests from
        /// another site or under another host name get 404. The test ends with Brancher, whose wait
        /// fails unless the running program finds the camera plugged in afterwards.
        /// </summary>
        [Fact]
        public void DemarreRepondEtTrouveUnAppareilBrancheApres()
        {
            using (Borne b = new Borne(false))
            {
                JsonElement s = b.Status();
                Assert.Equal("BoothCamera", s.GetProperty("moteur").GetString());
                Assert.Equal("1.7.6", s.GetProperty("version").GetString());
                Assert.Equal(JsonValueKind.Null, s.GetProperty("camera").ValueKind);
                Assert.Equal(0, s.GetProperty("photos").GetInt32());
                Assert.Equal(200, b.Get("/session.json").Code);
                Assert.Contains("à l'écoute sur 127.0.0.1:" + b.Port, b.Journal);
                Assert.Equal((404, "?"), (b.Get("/autre").Code, b.Texte("/autre")));
                // une page web d'un autre site ne lit ni ne déclenche rien, un nom renvoyé sur 127.0.0.1 non plus
                Assert.False(Borne.Http.GetAsync("http://127.0.0.1:" + b.Port + "/status.json").Result.Headers.Contains("Access-Control-Allow-Origin"));
                // A capture that the browser header marks as cross-site is refused, so it triggers
                // nothing.
                Assert.Equal(404, b.Get("/?CMD=Capture", "Sec-Fetch-Site", "cross-site").Code);
                Assert.Equal(404, b.Get("/status.json", "Host", "exemple.test:" + b.Port).Code);
                Assert.Equal(200, b.Get("/status.json", "Host", "localhost:" + b.Port).Code);
                Assert.Equal(JsonValueKind.Null, b.Status().GetProperty("erreur_photo").ValueKind);
                b.Brancher();
            }
        }

        /// <summary>
        /// A loopback listener holds the port, and the program started on it must exit with code 3.
        /// Borne(false) stops waiting once the process has exited, so ExitCode can be read.
        /// </summary>
        [Fact]
        public void PortTenuSortAvecLeCode3()
        {
            TcpListener occupe = new TcpListener(IPAddress.Loopback, 0);
            occupe.Start();
            try
            {
                using (Borne b = new Borne(false, ((IPEndPoint)occupe.LocalEndpoint).Port))
                    Assert.Equal(3, b.Programme.ExitCode);
            }
            finally { occupe.Stop(); }
        }

        [Fact]
        public void ViseeDemandeeLivreLesImagesPuisSArrete()
        {
            using (Borne b = new Borne())
            {
                // No frame is available on the first request, which gets 503. Frames are then
                // expected within Attendre's 10 s.
                Assert.Equal(503, b.Get("/liveview.jpg").Code);
                Borne.Attendre(() => b.Get("/liveview.jpg").Code == 200);
                (int Code, string Type, byte[] Corps) r = b.Get("/liveview.jpg");
                Assert.Equal("image/jpeg", r.Type);
                // The body matches a folder image byte for byte, because the live view loop copies
                // from ImageDataPosition and skips the 64-byte header the stub puts in front.
                Assert.Contains(Borne.Images, f => File.ReadAllBytes(f).SequenceEqual(r.Corps));
                Assert.True(b.Visee);
                // The live view loop acts on Hide and Show later, so the status is polled until it
                // follows.
                b.Get("/?CMD=LiveViewWnd_Hide");
                Borne.Attendre(() => !b.Visee);
                b.Get("/?CMD=LiveViewWnd_Show");
                Borne.Attendre(() => b.Visee);
            }
        }

        [Fact]
        public void MiseAuPointDemarreLaVisee()
        {
            using (Borne b = new Borne())
            {
                b.Get("/?CMD=AutoFocus");
                Borne.Attendre(() => b.Journal.Contains("mise au point (pendant le décompte)"));
                // (?s) lets .* cross lines, so this checks that live view was started before the
                // focus line in the log.
                Assert.Matches("(?s)visée démarrée.*mise au point \\(pendant le décompte\\)", b.Journal);
            }
        }

        [Fact]
        public void DeuxPhotosPrisesListeesEtServies()
        {
            using (Borne b = new Borne())
            {
                string[] noms = new string[2];
                for (int i = 0; i < 2; i++)
                {
                    b.Get("/?CMD=Capture");
                    // Right after the request, lastcaptured answers "-" while the photo is
                    // pending.
                    Assert.Equal("-", b.Derniere);
                    Borne.Attendre(() => b.Derniere.StartsWith("BOOTH_"));
                    noms[i] = b.Derniere;
                    Assert.Matches(@"^BOOTH_\d{8}_\d{6}_\d{4}\.jpg$", noms[i]);
                    // The stub hands out images in the order of its photo counter, so the i-th
                    // capture equals Images[i].
                    Assert.Equal(File.ReadAllBytes(Borne.Images[i]), File.ReadAllBytes(Path.Combine(b.Dossier, noms[i])));
                    Borne.Attendre(() => !b.Status().GetProperty("capturing").GetBoolean());
                }
                Assert.Equal(2, b.Status().GetProperty("photos").GetInt32());
                JsonElement[] liste = JsonDocument.Parse(b.Get("/filelist.json").Corps).RootElement.EnumerateArray().ToArray();
                // filelist.json lists photos in capture order, with Name as the file name and
                // FileName as its full path in the folder.
                Assert.Equal(noms, liste.Select(e => e.GetProperty("Name").GetString()));
                Assert.Equal(noms.Select(n => Path.Combine(b.Dossier, n)), liste.Select(e => e.GetProperty("FileName").GetString()));
                (int Code, string Type, byte[] Corps) image = b.Get("/image/" + noms[1]);
                Assert.Equal((200, "image/jpeg"), (image.Code, image.Type));
                Assert.Equal(File.ReadAllBytes(Borne.Images[1]), image.Corps);
                // Only photos that were taken are served: camera.log sits in the folder and the
                // other name is well-formed, yet both get 404.
                Assert.Equal(404, b.Get("/image/camera.log").Code);
                Assert.Equal(404, b.Get("/image/BOOTH_20000101_000000_0001.jpg").Code);
            }
        }

        /// <summary>
        /// The note file names models, one per line, whose photos are taken with live view stopped.
        /// The log must show that path and not the one used during live view.
        /// </summary>
        [Fact]
        public void PhotoViseeArreteePourUnModeleNote()
        {
            using (Borne b = new Borne())
            {
                File.WriteAllText(Path.Combine(b.Dossier, "visee-sans-photo.txt"), "D750\n");
                b.Get("/?slc=capture");
                Borne.Attendre(() => b.Derniere.StartsWith("BOOTH_"));
                Assert.Contains("déclenchement (visée arrêtée)", b.Journal);
                Assert.DoesNotContain("pendant la visée", b.Journal);
            }
            // une photo livrée par la visée mais mal transférée est reprise visée arrêtée, sans noter le modèle
            using (Borne b = new Borne())
            {
                // The first image in the camera folder becomes 100 zero bytes, so the first
                // transfer brings back a broken file.
                File.WriteAllBytes(Path.Combine(b.Dossier, "D750", Path.GetFileName(Borne.Images[0])), new byte[100]);
                b.Get("/?CMD=Capture");
                Borne.Attendre(() => !b.Status().GetProperty("capturing").GetBoolean(), 40);
                // The stub's counter has moved on, so the retake delivers Images[1]. The model is
                // not written to the note file, and no photo error is left.
                Assert.Equal(File.ReadAllBytes(Borne.Images[1]), File.ReadAllBytes(Path.Combine(b.Dossier, b.Derniere)));
                Assert.False(File.Exists(Path.Combine(b.Dossier, "visee-sans-photo.txt")));
                Assert.Equal(JsonValueKind.Null, b.Status().GetProperty("erreur_photo").ValueKind);
            }
        }

        /// <summary>
        /// Without a camera, the capture fails at once with "?" and an error in the status. Once
        /// the camera is plugged and set to RAW, the stub announces only a .NEF file, so no JPEG is
        /// saved and the error names RAW.
        /// </summary>
        [Fact]
        public void PhotoSansAppareilOuEnRawEchoue()
        {
            using (Borne b = new Borne(false))
            {
                b.Get("/?CMD=Capture");
                Assert.Equal("?", b.Derniere);
                Assert.StartsWith("Aucun appareil photo détecté", b.Status().GetProperty("erreur_photo").GetString());

                b.Brancher();
                Assert.Equal("", b.Texte("/?slc=set&param1=compressionsetting&param2=RAW"));
                b.Get("/?CMD=LiveView_Capture");
                Assert.Equal("-", b.Derniere);
                Borne.Attendre(() => b.Derniere == "?", 20);
                Assert.Contains("RAW", b.Status().GetProperty("erreur_photo").GetString());
                Assert.Equal("[]", b.Texte("/filelist.json"));
                // GetFiles does not recurse, so the D750 folder is not counted and the log is the
                // only file.
                Assert.Equal(new[] { "camera.log" }, Directory.GetFiles(b.Dossier).Select(Path.GetFileName));
            }
        }

        /// <summary>
        /// Picks an ISO other than the current one, sets it and reads it back under the upper-case
        /// name, so parameter names are not case-sensitive. The camera list gives the stub's name,
        /// which is its folder name.
        /// </summary>
        [Fact]
        public void ReglagesListesLusEtChanges()
        {
            using (Borne b = new Borne())
            {
                string[] isos = b.Texte("/?slc=list&param1=iso").Split('\n');
                string autre = isos.First(v => v != b.Texte("/?slc=get&param1=iso"));
                Assert.Equal("", b.Texte("/?slc=set&param1=iso&param2=" + Uri.EscapeDataString(autre)));
                Assert.Equal(autre, b.Texte("/?slc=get&param1=ISO"));
                Assert.Equal("D750", b.Texte("/?slc=list&param1=cameras"));
            }
        }

        [Fact]
        public void ReglagesRefusesAvecLaRaison()
        {
            using (Borne b = new Borne(false))
            {
                Assert.Equal("No camera", b.Texte("/?slc=set&param1=iso&param2=200"));
                b.Brancher();
                Assert.Equal("Unknown parameter", b.Texte("/?slc=get&param1=zoom"));
                Assert.Equal("Unknown parameter", b.Texte("/?slc=set&param1=zoom&param2=2"));
                Assert.Equal("Wrong value", b.Texte("/?slc=set&param1=iso&param2=123"));
                Assert.Equal("P", b.Texte("/?slc=get&param1=mode"));
                // In mode P the stub enables the aperture only in A or M, so changing it is
                // refused.
                Assert.Equal("Not available", b.Texte("/?slc=set&param1=aperture&param2=8"));
            }
        }

        /// <summary>
        /// The program is given --parent with the id of a sleep process. Once that process is
        /// killed, the program must exit by itself within 10 s with code 0. This needs a sleep
        /// command on the PATH.
        /// </summary>
        [Fact]
        public void SArreteQuandLApplicationSeFerme()
        {
            using (Process application = Process.Start("sleep", "60"))
            using (Borne b = new Borne(true, 0, "--parent", application.Id.ToString()))
            {
                application.Kill();
                Assert.True(b.Programme.WaitForExit(10000));
                Assert.Equal(0, b.Programme.ExitCode);
            }
        }
    }
}
