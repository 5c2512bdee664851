// Stand-in for the camera library and the camera. Camera N is the folder "camera<N>" in the
// application's base directory; each frame is the next image file there in name order.
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Emgu.CV
{
    public class Capture : IDisposable
    {
        static readonly string[] m_ImageExtensions = { ".bmp", ".gif", ".jpeg", ".jpg", ".png" };

        private readonly string m_Folder;
        private int m_Next;

        public Capture() : this(0)
        {
        }

        /// <summary>
        /// Throws when the camera's folder is missing, as a camera that can't be opened.
        /// </summary>
        public Capture(int theIndex)
        {
            m_Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "camera" + theIndex);
            if (!Directory.Exists(m_Folder))
            {
                throw new ArgumentException("Unable to open camera " + theIndex);
            }
        }

        /// <summary>
        /// Returns null when the folder holds no image file. A file that is not an image throws.
        /// </summary>
        public Mat QueryFrame()
        {
            string[] files = Directory.GetFiles(m_Folder)
                .Where(f => m_ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (files.Length == 0)
            {
                return null;
            }

            string file = files[m_Next++ % files.Length];
            using (Image image = Image.FromStream(new MemoryStream(File.ReadAllBytes(file))))
            {
                return new Mat(new Bitmap(image));
            }
        }

        /// <summary>
        /// A camera folder holds no device or handle, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Mat : IDisposable
    {
        private readonly Bitmap m_Bitmap;

        public Mat(Bitmap theBitmap)
        {
            m_Bitmap = theBitmap;
        }

        /// <summary>
        /// A copy of the frame, which the caller disposes.
        /// </summary>
        public Bitmap Bitmap { get { return new Bitmap(m_Bitmap); } }

        public void Dispose()
        {
            m_Bitmap.Dispose();
        }
    }
}
