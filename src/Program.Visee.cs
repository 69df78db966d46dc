using System;
using System.Threading;
using CameraControl.Devices;
using CameraControl.Devices.Classes;

namespace BoothCamera
{
    internal static partial class Program
    {
        // L'appareil répond souvent « occupé » : on réessaie un moment avant de renoncer.
        private static void Retry(Action action, int essais)
        {
            for (int i = 1; ; i++)
            {
                try { action(); return; }
                catch (Exception)
                {
                    if (i >= essais) throw;
                    Thread.Sleep(100);
                }
            }
        }

        // Visée : démarrée ou arrêtée selon la demande, hors photo et mise au point ;
        // pendant la visée, l'image la plus récente est gardée pour /liveview.jpg.
        private static void LiveViewLoop()
        {
            while (true)
            {
                Thread.Sleep(150);
                try
                {
                    lock (CamLock)
                    {
                        if (_capturing || _focusing) continue;
                        if (_lvWanted) StartLiveViewCore();
                        else if (_lvRunning) StopLiveViewCore();
                        ICameraDevice d = Camera();
                        if (d == null || !_lvRunning) continue;
                        LiveViewData lv = d.GetLiveViewImage();
                        if (lv == null || lv.ImageData == null) continue;
                        byte[] frame = new byte[lv.ImageData.Length - lv.ImageDataPosition];
                        Array.Copy(lv.ImageData, lv.ImageDataPosition, frame, 0, frame.Length);
                        _lastFrame = frame;
                        _lastFrameAt = DateTime.UtcNow;
                    }
                }
                catch (Exception e) { Journal("visée : " + e.Message); }
            }
        }
    }
}
