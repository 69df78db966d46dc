// Remplaçant de la bibliothèque CameraControl.Devices et d'un appareil photo USB, qu'aucun registre
// ne sert ici : l'appareil est « branché » quand la variable STANDIN_CAMERA désigne un dossier d'images .jpg.
using System;
using System.Collections.Generic;
using System.IO;
using CameraControl.Devices.Classes;
using CameraControl.Devices.Others;

namespace CameraControl.Devices
{
    public interface ICameraDevice
    {
        bool IsConnected { get; }
        string DisplayName { get; }
        string DeviceName { get; }
        bool CaptureInSdRam { get; set; }
        bool IsBusy { get; set; }
        PropertyValue<long> Mode { get; }
        PropertyValue<long> FNumber { get; }
        PropertyValue<long> ShutterSpeed { get; }
        PropertyValue<long> IsoNumber { get; }
        PropertyValue<long> ExposureCompensation { get; }
        PropertyValue<long> WhiteBalance { get; }
        PropertyValue<long> CompressionSetting { get; }
        void StartLiveView();
        void StopLiveView();
        LiveViewData GetLiveViewImage();
        void AutoFocus();
        void CapturePhotoNoAf();
        void TransferFile(object handle, string path);
        void ReleaseResurce(object handle);
    }

    public class CameraDeviceManager
    {
        public CameraDeviceManager(string dataFolder)
        {
            SelectedCameraDevice = new NotConnectedCameraDevice();
            ConnectedDevices = new List<ICameraDevice>();
        }

        public bool UseExperimentalDrivers { get; set; }
        public bool DetectWebcams { get; set; }
        public bool LoadWiaDevices { get; set; }
        public ICameraDevice SelectedCameraDevice { get; private set; }
        public List<ICameraDevice> ConnectedDevices { get; private set; }
        public event Action<ICameraDevice> CameraConnected;
        public event Action<ICameraDevice> CameraDisconnected;
        public event EventHandler<PhotoCapturedEventArgs> PhotoCaptured;

        public void ConnectToCamera()
        {
            if (SelectedCameraDevice.IsConnected) return;
            string dossier = Environment.GetEnvironmentVariable("STANDIN_CAMERA");
            if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) return;
            string[] images = Directory.GetFiles(dossier, "*.jpg");
            if (images.Length == 0) { Log.Error("aucune image .jpg dans " + dossier, null); return; }
            Array.Sort(images, StringComparer.Ordinal);
            StandInCamera camera = new StandInCamera(this, dossier, images);
            ConnectedDevices.Add(camera);
            SelectedCameraDevice = camera;
            if (CameraConnected != null) CameraConnected(camera);
        }

        public void CloseAll()
        {
            foreach (StandInCamera camera in ConnectedDevices.ToArray())
            {
                camera.IsConnected = false;
                ConnectedDevices.Remove(camera);
                if (CameraDisconnected != null) CameraDisconnected(camera);
            }
            SelectedCameraDevice = new NotConnectedCameraDevice();
        }

        internal void Annoncer(PhotoCapturedEventArgs fichier)
        {
            if (PhotoCaptured != null) PhotoCaptured(this, fichier);
        }
    }

    public class LogEventArgs
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    public static class Log
    {
        public static event Action<LogEventArgs> LogError;

        public static void Error(string message, Exception exception)
        {
            Action<LogEventArgs> h = LogError;
            if (h != null) h(new LogEventArgs { Message = message, Exception = exception });
        }
    }
}
