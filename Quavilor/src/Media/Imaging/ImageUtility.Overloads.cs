/*
 * Builds composite PNG images and shell thumbnails on disk. CombineProfileAndIcon loads two images
 * from one folder and paints the icon onto a filled circle to form a badge. It then draws the
 * profile image with that badge over its lower right, saves the result as PNG and reports success
 * as a bool. SaveThumbnail asks the Windows shell for a file's preview and, if that throws, falls
 * back to the shell icon, writing either one as PNG.
 */
using System;
using System.Linq;
using System.Drawing;
using System.IO;
using Quavilor.Foundation.Diagnostics;
using Microsoft.WindowsAPICodePack.Shell;
using System.Windows.Media.Imaging;

namespace Quavilor.Media.Imaging
{
    public partial class ImageUtility
    {
        /// <summary>
        /// Any exception while loading, drawing or saving is logged and turns into false, and true
        /// means the combined PNG was written. Paths are joined with a backslash, so folderPath
        /// should not end in one. bgColor is read as a 32-bit ARGB value, so its top byte sets the
        /// fill's alpha.
        /// </summary>
        public static bool CombineProfileAndIcon(string folderPath, string iconImageFileName, string profileImageFileName, string combinedFileName, int bgColor)
        {
            try
            {
                using (Bitmap profileImage = new Bitmap($@"{folderPath}\{profileImageFileName}"))
                using (Bitmap shapeImage = new Bitmap($@"{folderPath}\{iconImageFileName}"))
                using (Bitmap significantImage = new Bitmap(shapeImage.Width, shapeImage.Height))
                {
                    // The badge keeps the icon's own size: a full-size ellipse in bgColor, with
                    // the icon shrunk to 80% and offset by a ninth of each side. For a 90x90 icon
                    // that is an offset of 10 and a 72x72 image.
                    using (Graphics g = Graphics.FromImage(significantImage))
                    {
                        g.FillEllipse(new SolidBrush(Color.FromArgb(bgColor)), new Rectangle(0, 0, shapeImage.Width, shapeImage.Height));
                        g.DrawImage(shapeImage, new Rectangle(shapeImage.Width / 9, shapeImage.Height / 9, (int)(shapeImage.Width * 0.8), (int)(shapeImage.Height * 0.8)));
                    }

                    // The canvas is a square on the profile's longer side plus a quarter of the
                    // icon size, which leaves room for the badge to reach past the profile. For
                    // example, a 200x150 profile and a 90x90 icon give a maxSize of 200 and a
                    // 222x222 canvas.
                    int maxSize = Math.Max(profileImage.Width, profileImage.Height);

                    using (Bitmap combined = new Bitmap(maxSize + shapeImage.Width / 4, maxSize + shapeImage.Height / 4))
                    {
                        using (Graphics g = Graphics.FromImage(combined))
                        {
                            // Clearing to transparent keeps the area outside both images
                            // see-through in the saved PNG.
                            g.Clear(Color.Transparent);
                            // Centres the profile in the maxSize square at its own size, so a
                            // 200x150 profile lands at (0, 25).
                            g.DrawImage(profileImage, new Rectangle(maxSize / 2 - profileImage.Width / 2, maxSize / 2 - profileImage.Height / 2, profileImage.Width, profileImage.Height));
                            // The badge is scaled to half of maxSize whatever the icon's size. Its
                            // corner sits at maxSize minus half of maxSize plus a quarter of the
                            // icon. With the numbers above it lands at (122, 122), sized 100x100,
                            // and ends exactly on the 222 edge.
                            g.DrawImage(significantImage, new Rectangle(maxSize - maxSize / 2 + shapeImage.Width / 4, maxSize - maxSize / 2 + shapeImage.Height / 4, maxSize / 2, maxSize / 2));
                        }

                        combined.Save($@"{folderPath}\{combinedFileName}", global::System.Drawing.Imaging.ImageFormat.Png);

                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns nothing. Both attempts write to the same target path, and each failure is only
        /// logged, so the caller cannot tell which image, if any, was written.
        /// </summary>
        public static void SaveThumbnail(string sourceFilePath, string thumbnailFolderPath, string thumbnailFileName)
        {
            try
            {
                LogManager.Instance.Write("");
                using (ShellFile shellFile = ShellFile.FromFilePath(sourceFilePath))
                {
                    ShellThumbnail thumbnail = shellFile.Thumbnail;
                    // ThumbnailOnly can throw when the shell has no preview for the file, which
                    // sends control into the icon fallback below.
                    thumbnail.FormatOption = ShellThumbnailFormatOption.ThumbnailOnly;
                    BitmapSource bitmapSource = thumbnail.BitmapSource;

                    // FileMode.Create replaces any existing file, so repeated calls overwrite
                    // earlier output.
                    using (FileStream fileStream = new FileStream(Path.Combine(thumbnailFolderPath, thumbnailFileName), FileMode.Create))
                    {
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                        encoder.Save(fileStream);
                    }
                }
            }
            catch(Exception ex)
            {
                LogManager.Instance.Write("Thumbnail_Exception : " + ex.Message);

                try
                {
                    using (ShellFile shellFile = ShellFile.FromFilePath(sourceFilePath))
                    {
                        ShellThumbnail thumbnail = shellFile.Thumbnail;
                        // The fallback asks for the shell icon at its large size. FileMode.Create
                        // below truncates whatever the failed first attempt may have left at that
                        // path.
                        thumbnail.FormatOption = ShellThumbnailFormatOption.IconOnly;
                        BitmapSource bitmapSource = thumbnail.LargeBitmapSource;

                        using (FileStream fileStream = new FileStream(Path.Combine(thumbnailFolderPath, thumbnailFileName), FileMode.Create))
                        {
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                            encoder.Save(fileStream);
                        }
                    }
                }
                catch(Exception ex2)
                {
                    // A second failure ends the method with no file guaranteed, and only the log
                    // records it.
                    LogManager.Instance.Write("Icon_Exception : " + ex2.Message);
                }


            }


        }
    }
}
