/*
 * Tells whether a file extension names a supported image, video or audio type. It puts a dot in
 * front of the extension and matches it, ignoring case, against fixed lists.
 */
using System;
using System.Linq;

namespace Quavilor.Storage
{
    /// <summary>
    /// Kinds of media files by extension, given without the dot ("jpg").
    /// </summary>
    public static class MediaFile
    {
        /// <summary>
        /// The entries keep their leading dot because Contains adds one to the caller's extension
        /// before comparing.
        /// </summary>
        private static string[] _supportedImageTypeFilter = new string[]
        {
            ".svg",
            ".emf", ".wmf",
            ".jpeg", ".jpg", ".jfif", ".jpe",
            ".png",
            ".bmp", ".dib", ".rle",
            ".gif", ".emz", ".wmz", ".pcz",
            ".tif", ".tiff"
        };

        private static string[] _supportedVideoFileTypeFilter = new string[]
        {
            ".asf",
            ".avi",
            ".m4v", ".mp4", ".mov",
            ".mpg", ".mpeg",
            ".swf",
            ".wmv"
        };

        private static string[] _supportedAudioFileTypeFilter = new string[]
        {
            ".aiff", ".au",
            ".mid", ".midi",
            ".mp3", ".m4a",
            ".wav", ".wma"
        };

        public static bool IsImageFile(string extension)
        {
            return Contains(_supportedImageTypeFilter, extension);
        }

        /// <summary>
        /// Video and audio share one answer; a true result does not say which list matched.
        /// </summary>
        public static bool IsVideoOrAudioFile(string extension)
        {
            return Contains(_supportedVideoFileTypeFilter, extension) || Contains(_supportedAudioFileTypeFilter, extension);
        }

        private static bool Contains(string[] filter, string extension)
        {
            // "JPG" becomes ".JPG" and matches ".jpg" under the ordinal case-insensitive
            // comparison. An extension passed with its dot becomes "..jpg" and matches nothing,
            // and a null extension becomes "." and gives false.
            return filter.Any(x => string.Compare(x, "." + extension, StringComparison.OrdinalIgnoreCase) == 0);
        }
    }
}
