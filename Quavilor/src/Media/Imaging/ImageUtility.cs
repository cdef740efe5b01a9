/*
 * Image helpers that work on files in a folder: saving decoded bytes, composing icons onto circles
 * or profile pictures, cropping a wide banner, and writing shell thumbnails as PNG. Every method
 * but SaveImageFile catches all exceptions, logs the message and reports failure as false.
 * Thumbnails come from FileThumbnailProvider, trying a real thumbnail before an icon.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.Media.Imaging
{
    public partial class ImageUtility
    {
        /// <summary>
        /// Used as both the width and the height of the size asked from the shell.
        /// </summary>
        private const int REQUESTED_THUMBNAIL_SIZE = 150;

        #region Public Method

        public static void SaveImageFile(byte[] bytes, string filePath)
        {
            try
            {
                // A failed delete is logged and not rethrown; decoding or saving errors below
                // propagate to the caller.
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : { ex.Message }");
            }

            // Written through a file stream, so the path is opened as every other file of the folder is.
            using (Image image = Image.FromStream(new MemoryStream(bytes)))
            using (FileStream stream = File.Create(filePath))
            {
                // RawFormat keeps the format the bytes were decoded from, so a PNG stays a PNG.
                image.Save(stream, image.RawFormat);
            }
        }

        public static bool CombineIconInCenterOfCircle(string folderPath, string iconImageFileName, Color circleColor, string finalFileName)
        {
            try
            {
                using (Bitmap iconBitmap = new Bitmap(folderPath + @"\" + iconImageFileName))
                {
                    // The canvas side is twice the icon's longer side. A 40 x 30 icon gives an 80
                    // x 80 canvas with a circle filling it, and the icon is drawn at (20, 20) in a
                    // 40 x 40 square, so a non-square icon is stretched.
                    int combinedLength = Math.Max(iconBitmap.Width, iconBitmap.Height) * 2;
                    using (Bitmap finalBitmap = new Bitmap(combinedLength, combinedLength))
                    {
                        using (Graphics graphics = Graphics.FromImage(finalBitmap))
                        {
                            graphics.Clear(Color.Transparent);
                            graphics.SmoothingMode = global::System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            graphics.FillEllipse(new SolidBrush(circleColor), 0, 0, combinedLength, combinedLength);
                            graphics.DrawImage(iconBitmap, new Rectangle(combinedLength / 4, combinedLength / 4, combinedLength / 2, combinedLength / 2));
                        }
                        finalBitmap.Save(folderPath + @"\" + finalFileName, ImageFormat.Png);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception: {ex.Message}");
                return false;
            }

            return true;
        }

        public static bool CombineProfileAndIcon(string folderPath, string iconImageFileName, string profileImageFileName, string combinedFileName)
        {
            try
            {
                using (Bitmap profileBitmap = new Bitmap(folderPath + @"\" + profileImageFileName))
                {
                    using (Bitmap iconBitmap = new Bitmap(folderPath + @"\" + iconImageFileName))
                    {
                        int profileLength = Math.Max(profileBitmap.Width, profileBitmap.Height);
                        // The canvas adds a ninth of the profile's longer side L: a 90 x 60
                        // profile gives L = 90 and a 100 x 100 canvas.
                        using (Bitmap combinedBitmap = new Bitmap(profileLength + profileLength / 9, profileLength + profileLength / 9))
                        {
                            using (Graphics graphics = Graphics.FromImage(combinedBitmap))
                            {
                                graphics.Clear(Color.Transparent);
                                // The profile is drawn at its own size, centred on (L/2, L/2); for
                                // 90 x 60 that puts it at (0, 15).
                                graphics.DrawImage(profileBitmap, new Rectangle(profileLength / 2 - profileBitmap.Width / 2, profileLength / 2 - profileBitmap.Height / 2, profileBitmap.Width, profileBitmap.Height));
                                // The icon is scaled to an L/2 square placed at L/2 + L/9. For L =
                                // 90 it sits at (55, 55) with side 45, ending exactly on the
                                // 100-pixel edge.
                                graphics.DrawImage(iconBitmap, new Rectangle(profileLength / 2 + profileLength / 9, profileLength / 2 + profileLength / 9, (int)(profileLength * 0.5), (int)(profileLength * 0.5)));
                            }
                            combinedBitmap.Save(folderPath + @"\" + combinedFileName, ImageFormat.Png);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception: {ex.Message}");
                return false;
            }

            return true;
        }

        public static bool CreateHeroImage(string folderPath, string sourceFileName, string heroFileName)
        {
            try
            {
                Bitmap sourceBitmap = new Bitmap(folderPath + @"\" + sourceFileName);

                // A full-width band whose height is half the width, centred vertically. A 400 x
                // 600 source gives y = 300 - 100 = 200 and a 400 x 200 crop. A source wider than
                // twice its height gives a negative y. A width under 2 gives a height of 0, which
                // makes the Bitmap constructor throw and the method return false.
                Rectangle cropRect = new Rectangle(0, sourceBitmap.Height / 2 - sourceBitmap.Width / 4, sourceBitmap.Width, sourceBitmap.Width / 2);
                Bitmap targetBitmap = new Bitmap(cropRect.Width, cropRect.Height);

                using (var g = Graphics.FromImage(targetBitmap))
                {
                    g.DrawImage(sourceBitmap, new Rectangle(0, 0, cropRect.Width, cropRect.Height), cropRect, GraphicsUnit.Pixel);
                }

                targetBitmap.Save(folderPath + @"\" + heroFileName, ImageFormat.Png);

                targetBitmap.Dispose();
                sourceBitmap.Dispose();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception: {ex.Message}");
                return false;
            }

            return true;
        }

        public static bool SaveThumbnail(string sourceFilePath, string thumbnailFilePath)
        {
            LogManager.Instance.Write("");

            // First try to get thumbnail
            bool bResult = SaveThumbnailWithOption(sourceFilePath, thumbnailFilePath, FileThumbnailOption.ThumbnailOnly);

            // If fail, then get icon
            if (bResult == false)
            {
                bResult = SaveThumbnailWithOption(sourceFilePath, thumbnailFilePath, FileThumbnailOption.IconOnly);
            }

            return bResult;
        }

        #endregion
        #region Private Method

        /// <summary>
        /// Returns false instead of throwing, which lets SaveThumbnail fall back to the icon; a
        /// failing HRESULT from the shell arrives here as an exception.
        /// </summary>
        private static bool SaveThumbnailWithOption(string sourceFilePath, string thumbnailFilePath, FileThumbnailOption option)
        {
            try
            {
                // The Bitmap is disposed as soon as the PNG is written.
                using (var bitmap = FileThumbnailProvider.GetThumbnail(sourceFilePath, REQUESTED_THUMBNAIL_SIZE, REQUESTED_THUMBNAIL_SIZE, option))
                {
                    bitmap.Save(thumbnailFilePath, ImageFormat.Png);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Thumbnail_Exception : {ex.Message}");
                return false;
            }

            return true;
        }

        #endregion
    }
}
