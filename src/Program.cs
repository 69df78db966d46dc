/*
 * Runs as a background process that drives a USB camera through the CameraControl.Devices library
 * and exposes it to a local application over a loopback-only HTTP server. Main reads its
 * arguments, starts the server thread, connects the camera, and keeps background threads running
 * that watch the parent process, retry the camera connection and run LiveViewLoop. State is shared
 * through static fields: CamLock serializes camera operations, and CaptureLock guards the start of
 * a capture. A capture runs on its own thread: Declencher fires the shutter and then polls
 * _lastCaptured, which OnPhotoCaptured sets once the JPEG has been transferred; if nothing arrives
 * during live view, the shot is retried with live view stopped and the model is remembered in a
 * file. Handle parses each request, and Route answers it with status JSON, live-view frames,
 * photos, commands or camera settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CameraControl.Devices;
using CameraControl.Devices.Classes;

namespace BoothCamera
{
    internal static partial class Program
    {
        // Diagnostic : %TEMP%\BoothCamera\camera.log
        private const string Version = "1.7.6";
        /// <summary>
        /// Set by OnPhotoCaptured when a non-JPEG file arrives and cleared at the start of each
        /// Capture; Declencher uses it to stop waiting for a JPEG, and Capture uses it to choose
        /// the RAW error message.
        /// </summary>
        private static volatile bool _rawSeen;
        /// <summary>
        /// Stays null until the CameraDeviceManager constructor succeeds in StartCamera; while it
        /// is null, the reconnect thread keeps calling StartCamera.
        /// </summary>
        private static CameraDeviceManager _manager;
        /// <summary>
        /// Serializes connection, live-view start and stop, autofocus, shutter and property-set
        /// calls so they don't overlap between HTTP requests and the background threads.
        /// </summary>
        private static readonly object CamLock = new object();
        /// <summary>
        /// Makes the check and set of _capturing a single step, so two capture requests arriving
        /// together start only one capture thread.
        /// </summary>
        private static readonly object CaptureLock = new object();

        /// <summary>
        /// Comes from --dir, or defaults to %TEMP%\BoothCamera; it holds the log, the received
        /// JPEGs and the list of models that fail during live view.
        /// </summary>
        private static string _dir;
        private static string _log;
        /// <summary>
        /// Default port, which --port can override; the listener only binds to the loopback
        /// address.
        /// </summary>
        private static int _port = 5514;
        /// <summary>
        /// Reported as "erreur" in the status JSON, and cleared when a later StartCamera succeeds.
        /// </summary>
        private static volatile string _initError;

        /// <summary>
        /// Set by /liveview.jpg and LiveViewWnd_Show, cleared by LiveViewWnd_Hide; Capture saves it
        /// and restores it afterwards, so a capture doesn't change what the client asked for.
        /// </summary>
        private static volatile bool _lvWanted;
        /// <summary>
        /// Reflects what this code last did to live view, not a state read from the camera; it is
        /// cleared on disconnect, after a stop, and after every capture taken during live view.
        /// </summary>
        private static volatile bool _lvRunning;
        /// <summary>
        /// True from the moment Capture claims it until its worker's finally block runs; while it
        /// is set, Focus, reconnection and a second Capture all do nothing.
        /// </summary>
        private static volatile bool _capturing;
        /// <summary>
        /// /liveview.jpg serves this frame only while _lastFrameAt is less than 3 seconds old.
        /// </summary>
        private static byte[] _lastFrame;
        private static DateTime _lastFrameAt = DateTime.MinValue;
        /// <summary>
        /// User-facing message in the status JSON ("erreur_photo"); it is reset to null when a
        /// capture starts.
        /// </summary>
        private static volatile string _captureError;
        /// <summary>
        /// True while OnPhotoCaptured is transferring a file; it lets Declencher keep waiting past
        /// its normal limit, up to 30 seconds.
        /// </summary>
        private static volatile bool _transferring;
        /// <summary>
        /// Holds "?" after a failure or before any photo, "-" while a capture waits for its file,
        /// and otherwise the name of the last JPEG received; slc=get&amp;param1=lastcaptured
        /// returns it.
        /// </summary>
        private static string _lastCaptured = "?";
        /// <summary>
        /// Count of JPEGs received, reported as "photos" in the status JSON.
        /// </summary>
        private static int _photos;
        /// <summary>
        /// Prevents a second focus thread from starting while one is still running.
        /// </summary>
        private static volatile bool _focusing;
        private static DateTime _focusAt = DateTime.MinValue;   // dernière mise au point (pour la rafraîchir avant la photo)
        /// <summary>
        /// Four-digit sequence added to file names, so two photos taken in the same second get
        /// different names; for example, 7 becomes "0007".
        /// </summary>
        private static int _counter;
        /// <summary>
        /// Names of received JPEGs, oldest first and capped at 30. It is also the list of names
        /// /image/ may serve, and every access goes through lock(Files).
        /// </summary>
        private static readonly List<string> Files = new List<string>();
        /// <summary>
        /// Set when the shutter call still throws after Retry, and reset at the start of each
        /// Declencher; Capture reads it to decide whether to record the model and which message to
        /// show.
        /// </summary>
        private static volatile bool _refuse;
        /// <summary>
        /// Loaded lazily by SansVisee; holds the names of models whose photos don't arrive when the
        /// shot is taken during live view.
        /// </summary>
        private static HashSet<string> _sansVisee;

        /// <summary>
        /// Last message written by Journal, used to skip an identical message that repeats right
        /// after it.
        /// </summary>
        private static string _dernierMsg = null;

        /// <summary>
        /// Main only starts the threads and then sleeps forever. Every worker is a background
        /// thread, so the process ends through Environment.Exit (parent gone, or port never freed)
        /// or by being killed, and the return is never reached.
        /// </summary>
        [MTAThread]
        private static int Main(string[] args)
        {
            int parent = 0;
            // Stops one before the end so that each flag has a value after it; a flag in the last
            // position is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--port") int.TryParse(args[i + 1], out _port);
                if (args[i] == "--parent") int.TryParse(args[i + 1], out parent);
                if (args[i] == "--dir") _dir = args[i + 1];
            }
            if (string.IsNullOrEmpty(_dir)) _dir = Path.Combine(Path.GetTempPath(), "BoothCamera");
            Directory.CreateDirectory(_dir);
            _log = Path.Combine(_dir, "camera.log");
            // A log larger than 1 MiB (1048576 bytes) is deleted at startup, so a new log begins;
            // any error while doing so is ignored.
            try { if (File.Exists(_log) && new FileInfo(_log).Length > 1048576) File.Delete(_log); } catch { }

            Journal("démarrage — port " + _port + ", dossier " + _dir);

            // Polls the parent every 2 seconds. GetProcessById throws once the process no longer
            // exists, and that counts as an exit too; live view is then stopped and the camera
            // closed under CamLock before the process exits.
            if (parent > 0)
            {
                // si l'application meurt sans nous dire au revoir (crash, coupure),
                // le processus ne doit pas rester là à vie avec l'objectif sorti.
                new Thread(delegate ()
                {
                    while (true)
                    {
                        Thread.Sleep(2000);
                        try { if (System.Diagnostics.Process.GetProcessById(parent).HasExited) break; }
                        catch { break; }
                    }
                    Journal("application fermée — arrêt");
                    try
                    {
                        lock (CamLock)
                        {
                            StopLiveViewCore();
                            if (_manager != null) _manager.CloseAll();
                        }
                    }
                    catch { }
                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
            }

            // Routes the library's error log into the same file, with a "[dcc]" prefix.
            Log.LogError += delegate (LogEventArgs e)
            {
                Journal("[dcc] " + e.Message + (e.Exception != null ? " — " + e.Exception.Message : ""));
            };
            AppDomain.CurrentDomain.UnhandledException += delegate (object o, UnhandledExceptionEventArgs e)
            {
                Journal("ARRÊT IMPRÉVU : " + e.ExceptionObject);
            };

            // Starts the server before the camera, so the status endpoint answers even while the
            // camera is slow to initialise or fails to.
            new Thread(Serve) { IsBackground = true }.Start();

            try
            {
                // Connection errors are caught inside StartCamera, so this handler mostly sees
                // failures while building the manager; in that case _manager stays null and the
                // retry thread takes over.
                StartCamera();
            }
            catch (Exception e)
            {
                _initError = e.GetType().Name + " : " + e.Message;
                Journal("initialisation impossible : " + e);
            }

            // L'appareil peut être branché ou allumé après nous : on retente en continu.
            new Thread(delegate ()
            {
                while (true)
                {
                    Thread.Sleep(3000);
                    try
                    {
                        if (_manager == null) { StartCamera(); _initError = null; }
                        else if (Camera() == null && !_capturing)
                        {
                            lock (CamLock) { _manager.ConnectToCamera(); }
                        }
                    }
                    catch (Exception e) { Journal("reconnexion : " + e.Message); }
                }
            }) { IsBackground = true }.Start();

            new Thread(LiveViewLoop) { IsBackground = true }.Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Only the immediately previous message is compared, so the sequence A, A, B, A writes A,
        /// B, A; each line gets a millisecond timestamp, and write errors are ignored.
        /// </summary>
        private static void Journal(string msg)
        {
            if (msg == _dernierMsg) return;   // pas deux fois la même erreur de suite
            _dernierMsg = msg;
            try { File.AppendAllText(_log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + Environment.NewLine); }
            catch { }
        }

        // ------------------------------------------------------------------
        // Appareil
        // ------------------------------------------------------------------

        private static void StartCamera()
        {
            // Creates a new manager on each call. Experimental drivers are enabled only when
            // EDSDK.dll sits next to the executable, and webcams and WIA devices are left out.
            _manager = new CameraDeviceManager(null);
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _manager.UseExperimentalDrivers = File.Exists(Path.Combine(baseDir, "EDSDK.dll"));
            _manager.DetectWebcams = false;
            _manager.LoadWiaDevices = false;
            _manager.CameraConnected += delegate (ICameraDevice d) { Journal("appareil connecté : " + Name(d)); };
            // Clearing _lvRunning on disconnect means StartLiveViewCore won't wrongly skip a start
            // after the camera comes back.
            _manager.CameraDisconnected += delegate (ICameraDevice d) { Journal("appareil déconnecté : " + Name(d)); _lvRunning = false; };
            _manager.PhotoCaptured += OnPhotoCaptured;
            // Connection failure is only logged, so _manager stays assigned and the retry thread
            // then takes its reconnect branch instead of rebuilding the manager.
            try { lock (CamLock) { _manager.ConnectToCamera(); } }
            catch (Exception e) { Journal("connexion : " + e); }
            Journal("appareil : " + (Camera() != null ? Name(Camera()) : "aucun pour l'instant"));
        }

        /// <summary>
        /// Returns the selected device only if it reports itself connected and is not the library's
        /// NotConnectedCameraDevice placeholder; callers treat null as "no camera".
        /// </summary>
        private static ICameraDevice Camera()
        {
            ICameraDevice d = _manager != null ? _manager.SelectedCameraDevice : null;
            if (d == null || !d.IsConnected || d is CameraControl.Devices.Others.NotConnectedCameraDevice) return null;
            return d;
        }

        /// <summary>
        /// Prefers DisplayName, then DeviceName, then an empty string; a null device also gives an
        /// empty string.
        /// </summary>
        private static string Name(ICameraDevice d) { return d == null ? "" : (!string.IsNullOrEmpty(d.DisplayName) ? d.DisplayName : (d.DeviceName ?? "")); }

        // ------------------------------------------------------------------
        // Live view
        // ------------------------------------------------------------------

        private static void StartLiveViewCore()
        {
            // Does nothing if there is no camera or if the flag says live view is already running.
            // The flag is set only after StartLiveView has gone through Retry without throwing,
            // and exceptions propagate to the caller.
            ICameraDevice d = Camera();
            if (d == null || _lvRunning) return;
            Retry(delegate () { d.StartLiveView(); }, 30);
            _lvRunning = true;
            Journal("visée démarrée");
        }

        private static void StopLiveViewCore()
        {
            ICameraDevice d = Camera();
            // With no camera, the flag is still cleared, so the next start isn't skipped because
            // of a stale true.
            if (d == null || !_lvRunning) { _lvRunning = false; return; }
            // A failed stop is logged, and the flag is cleared anyway.
            try { Retry(delegate () { d.StopLiveView(); }, 30); } catch (Exception e) { Journal("arrêt visée : " + e.Message); }
            _lvRunning = false;
            Journal("visée arrêtée");
        }

        // ------------------------------------------------------------------
        // Mise au point
        // ------------------------------------------------------------------

        private static void Focus()
        {
            // Returns at once, so the HTTP reply doesn't wait for the lens. The request is ignored
            // during a capture or an ongoing focus, and _focusing is set before the thread starts,
            // so a request that arrives in between is also rejected.
            ICameraDevice d = Camera();
            if (d == null || _capturing || _focusing) return;
            _focusing = true;
            new Thread(delegate ()
            {
                try { lock (CamLock) FocusCore(d, "pendant le décompte"); }
                catch (Exception e) { Journal("mise au point : " + e.Message); }
                finally { _focusing = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Callers hold CamLock. If live view is off, it is started first, with 700 ms for it to
        /// settle before autofocus. _focusAt changes only when autofocus succeeds, and a refusal is
        /// logged with a hint about a lens in manual (M) rather than thrown.
        /// </summary>
        private static void FocusCore(ICameraDevice d, string quand)
        {
            if (!_lvRunning) { try { StartLiveViewCore(); } catch (Exception e) { Journal("visée avant mise au point : " + e.Message); } Thread.Sleep(700); }
            try { Retry(delegate () { d.AutoFocus(); }, 15); _focusAt = DateTime.UtcNow; Journal("mise au point (" + quand + ")"); }
            catch (Exception e) { Journal("mise au point refusée (" + quand + ") : " + e.Message + " — objectif en M ?"); }
        }

        // ------------------------------------------------------------------
        // Photo : prise pendant la visée et transférée depuis la mémoire de
        // l'appareil ; un modèle qui ne livre rien ainsi est noté, et la photo
        // est alors prise visée arrêtée.
        // ------------------------------------------------------------------

        private static void Capture()
        {
            ICameraDevice d = Camera();
            // With no camera, the error and "?" are set right away, so a client polling
            // lastcaptured sees the failure without waiting.
            if (d == null) { Journal("déclenchement : aucun appareil"); _captureError = "Aucun appareil photo détecté : branchez-le en USB et allumez-le."; _lastCaptured = "?"; return; }
            lock (CaptureLock) { if (_capturing) return; _capturing = true; }
            // "-" is the marker Declencher polls for; OnPhotoCaptured replaces it with a file name
            // or with "?".
            _lastCaptured = "-";
            _captureError = null;
            _rawSeen = false;
            // The client's live-view wish is saved here and restored in finally, because a capture
            // can stop and restart live view.
            bool relancer = _lvWanted;
            new Thread(delegate ()
            {
                try
                {
                    // Models already recorded as failing during live view go straight to a shot
                    // with live view stopped.
                    bool enVisee = !SansVisee(d);
                    bool ok = Declencher(d, enVisee);
                    // Retries only when the first try was during live view, no RAW was reported,
                    // and nothing came back.
                    if (!ok && !_rawSeen && enVisee)
                    {
                        // The model is recorded only if the shutter wasn't refused and the marker
                        // is still "-" (no file at all); a transfer error that set "?" doesn't
                        // mark the model.
                        if (!_refuse && _lastCaptured == "-") NoterSansVisee(d);
                        Journal("aucune photo par la visée → second essai, visée arrêtée");
                        _lastCaptured = "-";
                        _captureError = null;
                        ok = Declencher(d, false);
                    }
                    if (!ok)
                    {
                        // The message is chosen by priority: a RAW or TIFF file seen, then the
                        // shutter refused, and otherwise a shot fired but no photo delivered.
                        _captureError = _rawSeen
                            ? "L'appareil enregistre en RAW ou TIFF (NEF/CR2/TIF) : sur l'appareil, réglez la qualité d'image sur JPEG Fine (bouton QUAL)."
                            : _refuse
                                ? "L'appareil refuse de déclencher. Vérifiez qu'il est allumé et en mode photo (molette sur S, vue par vue)."
                                : "L'appareil a déclenché mais n'a pas envoyé la photo. Éteignez puis rallumez l'appareil (sa mémoire est peut-être pleine), qualité d'image en JPEG.";
                        Journal("échec : " + _captureError);
                        _lastCaptured = "?";
                    }
                }
                catch (Exception e)
                {
                    Journal("déclenchement impossible : " + e);
                    _captureError = "Déclenchement impossible : " + e.Message;
                    _lastCaptured = "?";
                }
                finally
                {
                    // Runs on every path: the device's busy flag is released, _capturing is
                    // cleared so new captures are accepted, and the saved live-view wish is
                    // restored.
                    try { d.IsBusy = false; } catch { }
                    _capturing = false;
                    _lvWanted = relancer;
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Holds one model name per line; it persists across runs in the working directory.
        /// </summary>
        private static string SansViseeFichier { get { return Path.Combine(_dir, "visee-sans-photo.txt"); } }

        /// <summary>
        /// Unlike Name, prefers DeviceName over DisplayName, and trims the result; an exception
        /// while reading it gives "".
        /// </summary>
        private static string Modele(ICameraDevice d)
        {
            try { return (d.DeviceName ?? d.DisplayName ?? "").Trim(); }
            catch { return ""; }
        }

        /// <summary>
        /// Loads the file once, skipping blank lines and matching case-insensitively; if the read
        /// fails, the set stays empty. An empty model name never matches.
        /// </summary>
        private static bool SansVisee(ICameraDevice d)
        {
            if (_sansVisee == null)
            {
                _sansVisee = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (File.Exists(SansViseeFichier))
                        foreach (string ligne in File.ReadAllLines(SansViseeFichier))
                            if (ligne.Trim() != "") _sansVisee.Add(ligne.Trim());
                }
                catch { }
            }
            string nom = Modele(d);
            return nom != "" && _sansVisee.Contains(nom);
        }

        private static void NoterSansVisee(ICameraDevice d)
        {
            string nom = Modele(d);
            // Empty names and models already listed are skipped, so the file is rewritten only
            // when a new model is added.
            if (nom == "" || SansVisee(d)) return;
            _sansVisee.Add(nom);
            // Rewrites the whole file from the set; if the write fails, the model stays listed in
            // memory for this run only.
            try { File.WriteAllLines(SansViseeFichier, _sansVisee.ToArray()); } catch { }
            Journal("« " + nom + " » ne livre pas la photo prise pendant la visée : désormais, photo visée arrêtée");
        }

        /// <summary>
        /// Prepares live view, sets in-memory capture, refocuses if needed and fires the shutter,
        /// all under CamLock; it then waits outside the lock for OnPhotoCaptured, and returns true
        /// only if a JPEG name was recorded.
        /// </summary>
        private static bool Declencher(ICameraDevice d, bool enVisee)
        {
            _refuse = false;
            lock (CamLock)
            {
                // visée en marche pour une photo pendant la visée, coupée sinon ; puis prendre la main
                if (enVisee)
                {
                    // A 900 ms pause after starting live view gives the camera time before it is
                    // asked to focus and shoot.
                    if (!_lvRunning) { try { StartLiveViewCore(); } catch (Exception e) { Journal("visée avant déclenchement : " + e.Message); } Thread.Sleep(900); }
                }
                else
                {
                    // The stop is sent even if the flag says live view is off; a 400 ms pause
                    // follows before the shot.
                    try { Retry(delegate () { d.StopLiveView(); }, 30); } catch (Exception e) { Journal("arrêt visée : " + e.Message); }
                    _lvRunning = false;
                    Thread.Sleep(400);
                }
                // Asks the device to keep the shot in its memory; models without this property
                // throw, and that is ignored.
                try { d.CaptureInSdRam = true; } catch { }
                // Refocuses only if the last successful focus is more than 5 seconds old: a focus
                // made 3 seconds earlier during the countdown is reused, while one made 6 seconds
                // earlier is redone.
                if (enVisee && (DateTime.UtcNow - _focusAt).TotalSeconds > 5) FocusCore(d, "juste avant la photo");
                Journal("déclenchement (" + (enVisee ? "pendant la visée, en mémoire" : "visée arrêtée") + ")");
                // Fires without autofocus, since focus was handled just above. On failure, it
                // marks the shot refused, releases the busy flag, clears the live-view flag if
                // live view was used, and returns false at once.
                try { Retry(delegate () { d.CapturePhotoNoAf(); }, 40); }
                catch (Exception e) { Journal("l'appareil refuse de déclencher : " + e.Message); _refuse = true; try { d.IsBusy = false; } catch { } if (enVisee) _lvRunning = false; return false; }
            }
            DateTime start = DateTime.UtcNow;
            // Waits up to 10 seconds during live view and 25 seconds otherwise. An ongoing
            // transfer extends this to 30: a live-view transfer that starts at 9 s and ends at 12
            // s keeps the loop running until _lastCaptured is set.
            double limit = enVisee ? 10 : 25;
            DateTime? rawAt = null;
            while ((_lastCaptured == "-" || _transferring) && ((DateTime.UtcNow - start).TotalSeconds < limit || (_transferring && (DateTime.UtcNow - start).TotalSeconds < 30)))
            {
                // un RAW a été signalé : on n'attend pas indéfiniment un JPEG.
                if (_rawSeen && !rawAt.HasValue) rawAt = DateTime.UtcNow;
                // Once a RAW has been seen, the loop waits 4 more seconds (while no transfer is
                // running) for a matching JPEG, and then gives up.
                if (rawAt.HasValue && !_transferring && (DateTime.UtcNow - rawAt.Value).TotalSeconds > 4) break;
                Thread.Sleep(100);
            }
            // After a live-view shot, the flag is cleared, so the next StartLiveViewCore restarts
            // live view instead of skipping it.
            if (enVisee) _lvRunning = false;
            return _lastCaptured != "-" && _lastCaptured != "?";
        }

        /// <summary>
        /// Handles the library's PhotoCaptured event. A file without an extension is treated as a
        /// JPEG; any other extension is transferred to a temporary "_ignore" file and deleted, so
        /// it leaves the camera's memory without being kept.
        /// </summary>
        private static void OnPhotoCaptured(object sender, PhotoCapturedEventArgs e)
        {
            ICameraDevice d = e.CameraDevice;
            string ext = Path.GetExtension(e.FileName ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(ext)) ext = ".jpg";
            if (ext != ".jpg" && ext != ".jpeg")
            {
                // transfert pour libérer la mémoire de l'appareil, puis suppression.
                _rawSeen = true;
                _transferring = true;
                try
                {
                    string tmp = Path.Combine(_dir, "_ignore" + ext);
                    d.IsBusy = true;
                    Retry(delegate () { d.TransferFile(e.Handle, tmp); }, 20);
                    try { File.Delete(tmp); } catch { }
                    Journal("fichier " + e.FileName + " vidé de l'appareil et ignoré (pas un JPEG)");
                }
                catch (Exception ex) { Journal("fichier " + e.FileName + " (pas un JPEG) : " + ex.Message); }
                finally { try { d.ReleaseResurce(e.Handle); } catch { } try { d.IsBusy = false; } catch { } _transferring = false; }
                return;
            }
            _transferring = true;
            try
            {
                // Names look like BOOTH_yyyyMMdd_HHmmss_0007.jpg, using local time and the
                // incremented counter.
                string name = "BOOTH_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Interlocked.Increment(ref _counter).ToString("0000") + ".jpg";
                string path = Path.Combine(_dir, name);
                d.IsBusy = true;
                Retry(delegate () { d.TransferFile(e.Handle, path); }, 20);
                FileInfo fi = new FileInfo(path);
                // A missing file or one under 1000 bytes counts as a failed transfer, and the
                // catch below reports it.
                if (!fi.Exists || fi.Length < 1000) throw new IOException("fichier vide après transfert");
                lock (Files)
                {
                    Files.Add(name);
                    // Keeps the 30 newest photos: adding a 31st deletes the oldest from disk and
                    // from the list.
                    while (Files.Count > 30) { try { File.Delete(Path.Combine(_dir, Files[0])); } catch { } Files.RemoveAt(0); }
                }
                Interlocked.Increment(ref _photos);
                // Set last, after the file is checked and listed, so Declencher reports success
                // only for a photo that /image/ can already serve.
                _lastCaptured = name;
                Journal("photo reçue : " + name + " (" + (fi.Length / 1024) + " Ko)");
            }
            catch (Exception ex)
            {
                Journal("transfert impossible : " + ex.Message);
                _captureError = "La photo n'a pas pu être récupérée depuis l'appareil : " + ex.Message;
                _lastCaptured = "?";
            }
            finally
            {
                // The handle and busy flag are released on every path, and _transferring is
                // cleared so Declencher's wait can end.
                try { d.ReleaseResurce(e.Handle); } catch { }
                try { d.IsBusy = false; } catch { }
                _transferring = false;
            }
        }

        // ------------------------------------------------------------------
        // Paramètres (slc=get|list|set)
        // ------------------------------------------------------------------

        private static string PropGet(string key)
        {
            ICameraDevice d = Camera();
            if (d == null || !Props.ContainsKey(key)) return "Unknown parameter";
            PropertyValue<long> v = Props[key](d);
            return v != null && v.Available ? (v.Value ?? "") : "";
        }

        /// <summary>
        /// "cameras" lists the names of the connected devices, excluding placeholders, one per
        /// line, but only while a camera is selected; otherwise it lists the allowed values of the
        /// property.
        /// </summary>
        private static string PropList(string key)
        {
            ICameraDevice d = Camera();
            if (d == null) return "";
            if (key.Equals("cameras", StringComparison.OrdinalIgnoreCase))
                return string.Join("\n", _manager.ConnectedDevices.Where(delegate (ICameraDevice x) { return x.IsConnected && !(x is CameraControl.Devices.Others.NotConnectedCameraDevice); }).Select(Name));
            if (!Props.ContainsKey(key)) return "Unknown parameter";
            PropertyValue<long> v = Props[key](d);
            if (v == null || !v.Available || v.Values == null) return "";
            return string.Join("\n", v.Values.ToArray());
        }

        /// <summary>
        /// The value must match one of the property's listed values. It is applied under CamLock,
        /// and an empty reply means success.
        /// </summary>
        private static string PropSet(string key, string value)
        {
            ICameraDevice d = Camera();
            if (d == null) return "No camera";
            if (!Props.ContainsKey(key)) return "Unknown parameter";
            PropertyValue<long> v = Props[key](d);
            if (v == null || !v.Available || !v.IsEnabled) return "Not available";
            if (v.Values == null || !v.Values.Contains(value)) return "Wrong value";
            lock (CamLock) { Retry(delegate () { v.Value = value; }, 30); }
            return "";
        }

        /// <summary>
        /// Keys are matched case-insensitively; each entry reads the matching
        /// PropertyValue&lt;long&gt; from the device at call time.
        /// </summary>
        private static readonly Dictionary<string, Func<ICameraDevice, PropertyValue<long>>> Props =
            new Dictionary<string, Func<ICameraDevice, PropertyValue<long>>>(StringComparer.OrdinalIgnoreCase)
            {
                {"mode", delegate (ICameraDevice d) { return d.Mode; }},
                {"aperture", delegate (ICameraDevice d) { return d.FNumber; }},
                {"shutterspeed", delegate (ICameraDevice d) { return d.ShutterSpeed; }},
                {"iso", delegate (ICameraDevice d) { return d.IsoNumber; }},
                {"exposurecompensation", delegate (ICameraDevice d) { return d.ExposureCompensation; }},
                {"whitebalance", delegate (ICameraDevice d) { return d.WhiteBalance; }},
                {"compressionsetting", delegate (ICameraDevice d) { return d.CompressionSetting; }}
            };

        // ------------------------------------------------------------------
        // Serveur HTTP local
        // ------------------------------------------------------------------

        private static void Serve()
        {
            // Binds to loopback only. A busy port is retried every 500 ms, logged on the first
            // failure only, and the process exits with code 3 on the 41st failure, about 20
            // seconds later.
            TcpListener l = new TcpListener(IPAddress.Loopback, _port);
            int essais = 0;
            while (true)
            {
                // le port peut être encore tenu par une ancienne instance : on attend au lieu de s'arrêter net.
                try { l.Start(); break; }
                catch (SocketException ex)
                {
                    if (essais == 0) Journal("port " + _port + " occupé (" + ex.Message + ") — nouvel essai…");
                    if (essais >= 40) { Journal("port " + _port + " toujours occupé : arrêt"); Environment.Exit(3); }
                    Thread.Sleep(500);
                }
                essais++;
            }
            Journal("à l'écoute sur 127.0.0.1:" + _port);
            // Each accepted connection is handled on the thread pool; an accept error is logged,
            // followed by a 200 ms pause.
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch (Exception e) { Journal("écoute : " + e.Message); Thread.Sleep(200); continue; }
                ThreadPool.QueueUserWorkItem(delegate (object _)
                {
                    try { Handle(c); } catch (Exception e) { Journal("requête : " + e.Message); }
                });
            }
        }

        /// <summary>
        /// Reads the request head one byte at a time until the blank line or 8192 characters, with
        /// a 5-second receive timeout; any body is not read. Each byte becomes one char, so the
        /// head is treated as single-byte text.
        /// </summary>
        private static void Handle(TcpClient c)
        {
            using (c)
            {
                try
                {
                    c.ReceiveTimeout = 5000;
                    NetworkStream s = c.GetStream();
                    StringBuilder head = new StringBuilder();
                    byte[] b = new byte[1];
                    while (head.Length < 8192 && s.Read(b, 0, 1) == 1)
                    {
                        head.Append((char)b[0]);
                        if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
                    }
                    string[] lignes = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] parts = lignes[0].Split(' ');
                    // The method is not checked; only the target in the second field is used.
                    if (parts.Length < 2) return;
                    // seule l'application de la borne pilote l'appareil : ni une page d'un autre site, ni un nom rebranché sur 127.0.0.1
                    for (int n = 1; n < lignes.Length; n++)
                    {
                        int p = lignes[n].IndexOf(':');
                        string nom = p > 0 ? lignes[n].Substring(0, p).Trim() : "", val = p > 0 ? lignes[n].Substring(p + 1).Trim() : "";
                        if ((nom.Equals("Host", StringComparison.OrdinalIgnoreCase) && val.Split(':')[0] != "127.0.0.1" && !val.Split(':')[0].Equals("localhost", StringComparison.OrdinalIgnoreCase))
                            || (nom.Equals("Sec-Fetch-Site", StringComparison.OrdinalIgnoreCase) && val != "none" && val != "same-origin"))
                        { Text(s, "?", 404); return; }
                    }
                    string target = parts[1];
                    string path = target;
                    string query = "";
                    int q = target.IndexOf('?');
                    if (q >= 0) { path = target.Substring(0, q); query = target.Substring(q + 1); }
                    Dictionary<string, string> qs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string kv in query.Split('&'))
                    {
                        if (kv.Length == 0) continue;
                        int i = kv.IndexOf('=');
                        // '+' becomes a space before percent-decoding; a key without '=' gets an
                        // empty value, and for a repeated key the last value wins.
                        string k = Uri.UnescapeDataString((i < 0 ? kv : kv.Substring(0, i)).Replace('+', ' '));
                        string v = i < 0 ? "" : Uri.UnescapeDataString(kv.Substring(i + 1).Replace('+', ' '));
                        qs[k] = v;
                    }
                    Route(s, Uri.UnescapeDataString(path), qs);
                }
                catch (Exception e) { Journal("requête : " + e.Message); }
            }
        }

        /// <summary>
        /// Only 200 and 404 get their own reason phrase, and any other code is sent as "Service
        /// Unavailable". Content-Length is the byte count of the body, and the connection is closed
        /// after one reply.
        /// </summary>
        private static void Send(Stream s, int code, string type, byte[] body)
        {
            string head = "HTTP/1.1 " + code + (code == 200 ? " OK" : code == 404 ? " Not Found" : " Service Unavailable")
                        + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length
                        + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            s.Write(h, 0, h.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        private static void Text(Stream s, string t, int code = 200) { Send(s, code, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(t ?? "")); }
        /// <summary>
        /// The backslash is escaped first, so the backslashes added for quotes and control
        /// characters aren't doubled.
        /// </summary>
        private static string Json(string v) { return "\"" + (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\""; }

        private static void Route(Stream s, string path, Dictionary<string, string> qs)
        {
            // Both paths return the same snapshot, with nulls for no error, no camera and no
            // capture error.
            if (path == "/session.json" || path == "/status.json")
            {
                ICameraDevice d = Camera();
                string json = "{\"moteur\":\"BoothCamera\",\"version\":\"" + Version + "\",\"erreur\":" + (_initError != null ? Json(_initError) : "null")
                            + ",\"camera\":" + (d != null ? Json(Name(d)) : "null")
                            + ",\"liveview\":" + (_lvRunning ? "true" : "false")
                            + ",\"capturing\":" + (_capturing ? "true" : "false")
                            + ",\"photos\":" + _photos
                            + ",\"erreur_photo\":" + (_captureError != null ? Json(_captureError) : "null") + "}";
                Send(s, 200, "application/json", Encoding.UTF8.GetBytes(json));
                return;
            }
            if (path == "/liveview.jpg")
            {
                // Requesting a frame also signals that live view is wanted; with no frame from the
                // last 3 seconds, the reply is an empty 503.
                _lvWanted = true;
                byte[] frame = _lastFrame;
                if (frame != null && (DateTime.UtcNow - _lastFrameAt).TotalSeconds < 3) { Send(s, 200, "image/jpeg", frame); return; }
                Text(s, "", 503);
                return;
            }
            if (path == "/filelist.json")
            {
                string[] noms;
                lock (Files) { noms = Files.ToArray(); }
                // Each entry gives both the full path in the working directory and the bare name
                // that /image/ accepts.
                Send(s, 200, "application/json", Encoding.UTF8.GetBytes("[" + string.Join(",", noms.Select(n => "{\"FileName\":" + Json(Path.Combine(_dir, n)) + ",\"Name\":" + Json(n) + "}")) + "]"));
                return;
            }
            if (path.StartsWith("/image/"))
            {
                // GetFileName drops any directory part, and only names in Files are served;
                // "/image/../camera.log" becomes "camera.log", which is not listed and gets 404.
                string name = Path.GetFileName(path.Substring(7));
                bool connu;
                lock (Files) { connu = Files.Contains(name); }
                string fichier = Path.Combine(_dir, name);
                if (connu && File.Exists(fichier))
                {
                    Send(s, 200, name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "application/octet-stream", File.ReadAllBytes(fichier));
                    return;
                }
                Text(s, "", 404);
                return;
            }
            string cmd;
            // The CMD key is matched case-insensitively, but its value is matched exactly; unknown
            // commands still get an empty 200.
            if (qs.TryGetValue("CMD", out cmd))
            {
                switch (cmd)
                {
                    case "LiveViewWnd_Show": _lvWanted = true; break;
                    case "LiveViewWnd_Hide": _lvWanted = false; break;
                    case "Focus":
                    case "AutoFocus": Focus(); break;
                    case "LiveView_Capture":
                    case "Capture": Capture(); break;
                }
                Text(s, "", 200);
                return;
            }
            string slc;
            // slc is case-insensitive. Capture answers "OK" before the shot is taken, so the
            // client learns the result by polling lastcaptured until it is no longer "-".
            if (qs.TryGetValue("slc", out slc))
            {
                string param1 = qs.ContainsKey("param1") ? qs["param1"] : "";
                string param2 = qs.ContainsKey("param2") ? qs["param2"] : "";
                switch (slc.ToLowerInvariant())
                {
                    case "get":
                        Text(s, param1.Equals("lastcaptured", StringComparison.OrdinalIgnoreCase) ? _lastCaptured : PropGet(param1));
                        return;
                    case "list":
                        Text(s, PropList(param1));
                        return;
                    case "set":
                        Text(s, PropSet(param1, param2));
                        return;
                    case "capture":
                        Capture();
                        Text(s, "OK");
                        return;
                }
            }
            // Anything not matched above, including an unknown slc, gets 404.
            Text(s, "?", 404);
        }
    }
}
