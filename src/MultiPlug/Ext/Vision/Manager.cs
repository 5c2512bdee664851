using System;
using System.IO;

namespace MultiPlug.Ext.Vision
{
    /// <summary>
    /// The plug-in's single instance of shared settings.
    /// </summary>
    public class Manager
    {
        public static Manager Instance { get; } = new Manager();

        /// <summary>
        /// The folder "images" in the application folder, created when missing.
        /// </summary>
        public string CaptureFolder { get; private set; }

        private Manager()
        {
            CaptureFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");
            Directory.CreateDirectory(CaptureFolder);
        }
    }
}
