// Remplaçant d'un appareil photo USB et de la bibliothèque CameraControl.Devices : l'appareil est un
// dossier d'images .jpg, livrées tour à tour (ordre des noms) par la visée et par les déclenchements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CameraControl.Devices.Classes;

namespace CameraControl.Devices
{
    public class StandInCamera : ICameraDevice
    {
        private const int EnTete = 64;   // la visée livre le JPEG derrière un en-tête, comme un appareil
        private readonly CameraDeviceManager _manager;
        private readonly string[] _images;
        private int _photo;
        private int _vue;
        private volatile bool _visee;

        public StandInCamera(CameraDeviceManager manager, string dossier, string[] images)
        {
            _manager = manager;
            _images = images;
            IsConnected = images != null;
            DisplayName = DeviceName = dossier != null ? new DirectoryInfo(dossier).Name : null;
            // The lists of values are fixed in this stub, whereas the library fills them from what
            // the connected camera reports.
            Mode = new PropertyValue<long>("P", Toujours, "P", "A", "S", "M");
            FNumber = new PropertyValue<long>("5.6", delegate () { return Mode.Value == "A" || Mode.Value == "M"; }, "2.8", "4", "5.6", "8", "11");
            ShutterSpeed = new PropertyValue<long>("1/125", delegate () { return Mode.Value == "S" || Mode.Value == "M"; }, "1/30", "1/60", "1/125", "1/250");
            IsoNumber = new PropertyValue<long>("200", Toujours, "100", "200", "400", "800", "1600");
            ExposureCompensation = new PropertyValue<long>("0", Toujours, "-1", "-0.3", "0", "+0.3", "+1");
            WhiteBalance = new PropertyValue<long>("Auto", Toujours, "Auto", "Daylight", "Cloudy", "Flash");
            CompressionSetting = new PropertyValue<long>("JPEG Fine", Toujours, "JPEG Normal", "JPEG Fine", "RAW", "RAW + JPEG Fine");
        }

        private static bool Toujours() { return true; }

        public bool IsConnected { get; internal set; }
        public string DisplayName { get; private set; }
        public string DeviceName { get; private set; }
        /// <summary>
        /// Stored and never read in this stub: captures announce files the same way whatever its
        /// value, while the library applies it to the camera.
        /// </summary>
        public bool CaptureInSdRam { get; set; }
        public bool IsBusy { get; set; }
        public PropertyValue<long> Mode { get; private set; }
        public PropertyValue<long> FNumber { get; private set; }
        public PropertyValue<long> ShutterSpeed { get; private set; }
        public PropertyValue<long> IsoNumber { get; private set; }
        public PropertyValue<long> ExposureCompensation { get; private set; }
        public PropertyValue<long> WhiteBalance { get; private set; }
        public PropertyValue<long> CompressionSetting { get; private set; }

        private void Branche()
        {
            if (!IsConnected) throw new InvalidOperationException("appareil non connecté");
        }

        public void StartLiveView() { Branche(); _visee = true; }
        public void StopLiveView() { Branche(); _visee = false; }
        /// <summary>
        /// Only checks the connection in this stub; with the library, the camera is actually told
        /// to focus.
        /// </summary>
        public void AutoFocus() { Branche(); }

        public LiveViewData GetLiveViewImage()
        {
            Branche();
            if (!_visee) throw new InvalidOperationException("visée arrêtée");
            // Live view frames cycle through the folder's images instead of coming from the
            // camera's sensor.
            byte[] jpeg = File.ReadAllBytes(_images[_vue++ % _images.Length]);
            byte[] data = new byte[EnTete + jpeg.Length];
            Array.Copy(jpeg, 0, data, EnTete, jpeg.Length);
            return new LiveViewData { ImageData = data, ImageDataPosition = EnTete };
        }

        // la photo sort de la visée ; l'appareil annonce ses fichiers depuis son propre fil, le RAW d'abord.
        public void CapturePhotoNoAf()
        {
            Branche();
            _visee = false;
            string image = _images[_photo % _images.Length];
            string nom = "DSC_" + (++_photo).ToString("0000");
            string qualite = CompressionSetting.Value;
            List<PhotoCapturedEventArgs> fichiers = new List<PhotoCapturedEventArgs>();
            if (qualite.Contains("RAW")) fichiers.Add(new PhotoCapturedEventArgs { CameraDevice = this, FileName = nom + ".NEF", Handle = image });
            if (qualite.Contains("JPEG")) fichiers.Add(new PhotoCapturedEventArgs { CameraDevice = this, FileName = nom + ".JPG", Handle = image });
            new Thread(delegate () { foreach (PhotoCapturedEventArgs f in fichiers) _manager.Annoncer(f); }) { IsBackground = true }.Start();
        }

        public void TransferFile(object handle, string path) { Branche(); File.Copy((string)handle, path, true); }

        public void ReleaseResurce(object handle) { }   // rien à libérer : l'image reste dans le dossier
    }
}

namespace CameraControl.Devices.Others
{
    // ce que le gestionnaire désigne tant qu'aucun appareil n'est branché
    public class NotConnectedCameraDevice : StandInCamera
    {
        public NotConnectedCameraDevice() : base(null, null, null) { }
    }
}
