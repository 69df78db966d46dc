// Remplaçant de la bibliothèque CameraControl.Devices et d'un appareil photo USB : les réglages,
// les fichiers annoncés et les images de visée de l'appareil.
using System;
using System.Collections.Generic;

namespace CameraControl.Devices.Classes
{
    public class PropertyValue<T>
    {
        private readonly Func<bool> _modifiable;

        public PropertyValue(string value, Func<bool> modifiable, params string[] values)
        {
            Value = value;
            _modifiable = modifiable;
            Values = new List<string>(values);
        }

        public bool Available { get { return Values.Count > 0; } }
        public bool IsEnabled { get { return _modifiable(); } }
        public string Value { get; set; }
        public List<string> Values { get; private set; }
    }

    public class PhotoCapturedEventArgs : EventArgs
    {
        public ICameraDevice CameraDevice { get; set; }
        public string FileName { get; set; }
        public object Handle { get; set; }
    }

    public class LiveViewData
    {
        public byte[] ImageData { get; set; }
        public int ImageDataPosition { get; set; }   // où commence le JPEG dans ImageData
    }
}
