using System;

namespace MultiPlug.Ext.Vision.Models.CameraCapture
{
    /// <summary>
    /// A saved frame, kept until the sweep deletes it.
    /// </summary>
    public class CameraCaptures
    {
        public string FilePath { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
