// Stand-in for Windows API Code Pack's Microsoft.WindowsAPICodePack.Shell: a file's thumbnail (decoded image) or its associated icon.
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum ShellThumbnailFormatOption
    {
        ThumbnailOnly,
        IconOnly
    }

    public class ShellFile : IDisposable
    {
        private ShellFile(string path)
        {
            Thumbnail = new ShellThumbnail(path);
        }

        public ShellThumbnail Thumbnail { get; private set; }

        public static ShellFile FromFilePath(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The file does not exist.", path);
            }
            return new ShellFile(path);
        }

        public void Dispose()
        {
        }
    }

    public class ShellThumbnail
    {
        private readonly string _path;

        internal ShellThumbnail(string path)
        {
            _path = path;
        }

        public ShellThumbnailFormatOption FormatOption { get; set; }

        /// <summary>
        /// The picture of an image file, or the file type's icon with IconOnly; a file that is not
        /// an image has no thumbnail and throws.
        /// </summary>
        public BitmapSource BitmapSource
        {
            get
            {
                if (FormatOption == ShellThumbnailFormatOption.IconOnly)
                {
                    return GetIcon();
                }
                using (var stream = File.OpenRead(_path))
                {
                    return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
            }
        }

        public BitmapSource LargeBitmapSource
        {
            get { return BitmapSource; }
        }

        private BitmapSource GetIcon()
        {
            using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(_path))
            using (var bitmap = icon.ToBitmap())
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
    }
}
