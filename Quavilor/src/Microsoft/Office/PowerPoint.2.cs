/*
 * Embeds a file in the slide currently shown by a running PowerPoint instance. Images go in as
 * pictures, video and audio as media objects, and everything else as OLE objects. InsertFile picks
 * one of the three insert methods by extension and logs, rather than rethrows, any exception. Each
 * insert method attaches to PowerPoint through the COM running object table and scans the open
 * document windows for the first one whose presentation name starts the given window name. It adds
 * one shape to that window's current slide, then frees the COM wrappers through ReleaseObject.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using Quavilor.Foundation.Diagnostics;
using PowerPointInterop = Microsoft.Office.Interop.PowerPoint;

namespace Quavilor.Microsoft.Office
{
    public class PowerPoint
    {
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

        /// <summary>
        /// Video and audio extensions both lead to InsertMediaFile. The image list is checked
        /// first, so an extension listed there would take the picture path.
        /// </summary>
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

        /// <summary>
        /// For example, "clip.MP4" gives ".mp4" and is inserted as media, "photo.png" as a picture,
        /// and "report.pdf" or a path with no extension as an OLE object. A missing PowerPoint
        /// instance or a failed insert ends in the catch, which logs only the exception message.
        /// </summary>
        public static void InsertFile(string filePath, string windowName)
        {
            try
            {
                // get file extension
                string fileExtension = System.IO.Path.GetExtension(filePath).ToLower();
                LogManager.Instance.Write("extension : " + fileExtension, "InsertFile");

                // check supported file type
                if (_supportedImageTypeFilter.FirstOrDefault(x => string.Compare(x, fileExtension, StringComparison.OrdinalIgnoreCase) == 0) != null)
                {
                    // image
                    InsertImageFile(filePath, windowName);
                }
                else if (_supportedVideoFileTypeFilter.FirstOrDefault(x => string.Compare(x, fileExtension, StringComparison.OrdinalIgnoreCase) == 0) != null ||
                        _supportedAudioFileTypeFilter.FirstOrDefault(x => string.Compare(x, fileExtension, StringComparison.OrdinalIgnoreCase) == 0) != null)
                {
                    // media
                    InsertMediaFile(filePath, windowName);
                }
                else
                    InsertGeneralFile(filePath, windowName);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex.Message, "InsertFile");
            }
        }

        private static void InsertGeneralFile(string filePath, string windowName)
        {
            object oXL = Marshal.GetActiveObject("PowerPoint.Application");
            PowerPointInterop.Application oApp1 = (PowerPointInterop.Application)oXL;
            PowerPointInterop.DocumentWindows oDWs = oApp1.Windows;

            foreach (PowerPointInterop.DocumentWindow oDW in oDWs)
            {
                string wbName = oDW.Presentation.Name;
                // The match is on the presentation name as a case-sensitive prefix of the window
                // name. It is checked per window, so a presentation open in two windows is served
                // by whichever window is enumerated first, and only that one, because of the
                // break.
                if (wbName.Length <= windowName.Length && windowName.Substring(0, wbName.Length).Equals(wbName))
                {
                    // View.Slide is the slide currently displayed in that window's view, so the
                    // shape lands on whatever slide the user is looking at.
                    PowerPointInterop.Slide oS = (PowerPointInterop.Slide)oDW.View.Slide;
                    // The shape goes at the slide's top-left corner. Width and height of -1 let
                    // PowerPoint size it. Empty class name and icon values, with the first
                    // msoFalse, show the file's content rather than an icon, and the final
                    // msoFalse embeds it instead of linking.
                    oS.Shapes.AddOLEObject(0, 0, -1, -1, "", filePath, global::Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", global::Microsoft.Office.Core.MsoTriState.msoFalse);
                    
                    ReleaseObject(oS);
                    break;
                }
            }

            ReleaseObject(oDWs);
            ReleaseObject(oApp1);
            ReleaseObject(oXL);
            
            oDWs = null;
            oApp1 = null;
            oXL = null;
        }

        private static void InsertImageFile(string filePath, string windowName)
        {
            object oXL;
            PowerPointInterop.Application oApp1;
            PowerPointInterop.DocumentWindows oDWs;
            float inserted_width = 0;
            float inserted_height = 0;

            // get active PowerPoint document
            oXL = Marshal.GetActiveObject("PowerPoint.Application");
            oApp1 = (PowerPointInterop.Application)oXL;
            oDWs = oApp1.Windows;

            foreach (PowerPointInterop.DocumentWindow oDW in oDWs)
            {
                string wbName = oDW.Presentation.Name;
                if (wbName.Length <= windowName.Length && windowName.Substring(0, wbName.Length).Equals(wbName))
                {
                    // Unlike the Excel version, there is no fallback here. A file that
                    // System.Drawing cannot read, such as an svg, throws out of this method to
                    // InsertFile, which logs it, and no picture is added.
                    using (Image img = Image.FromFile(filePath))
                    {
                        inserted_width = img.Width;
                        inserted_height = img.Height;
                    }

                    // insert image to active slide
                    PowerPointInterop.Slide oS = (PowerPointInterop.Slide)oDW.View.Slide;
                    // The picture is placed at the slide's top-left corner at the image's pixel
                    // size, read as points. It is embedded, not linked, because LinkToFile is
                    // false and SaveWithDocument is true.
                    oS.Shapes.AddPicture(filePath, global::Microsoft.Office.Core.MsoTriState.msoFalse, global::Microsoft.Office.Core.MsoTriState.msoCTrue, 0, 0, inserted_width, inserted_height);
                    ReleaseObject(oS);

                    oS = null;
                    break;
                }
            }

            ReleaseObject(oDWs);
            ReleaseObject(oApp1);
            ReleaseObject(oXL);

            oDWs = null;
            oApp1 = null;
            oXL = null;
        }

        private static void InsertMediaFile(string filePath, string windowName)
        {
            object oXL;
            PowerPointInterop.Application oApp1;
            PowerPointInterop.DocumentWindows oDWs;

            // get active PowerPoint document
            oXL = Marshal.GetActiveObject("PowerPoint.Application");
            oApp1 = (PowerPointInterop.Application)oXL;
            oDWs = oApp1.Windows;

            foreach (PowerPointInterop.DocumentWindow oDW in oDWs)
            {
                string wbName = oDW.Presentation.Name;
                if (wbName.Length <= windowName.Length && windowName.Substring(0, wbName.Length).Equals(wbName))
                {
                    // insert media to active slide
                    PowerPointInterop.Slide oS = (PowerPointInterop.Slide)oDW.View.Slide;
                    // The media is embedded in the presentation rather than linked. It is placed
                    // at the slide's top-left corner, and the -1 width and height keep its native
                    // frame size.
                    oS.Shapes.AddMediaObject2(filePath, global::Microsoft.Office.Core.MsoTriState.msoFalse, global::Microsoft.Office.Core.MsoTriState.msoCTrue, 0, 0, -1, -1);
                    ReleaseObject(oS);

                    oS = null;
                    break;
                }
            }

            ReleaseObject(oDWs);
            ReleaseObject(oApp1);
            ReleaseObject(oXL);

            oDWs = null;
            oApp1 = null;
            oXL = null;
        }

        private static object miss = System.Reflection.Missing.Value;

        /// <summary>
        /// Same release routine as in the Excel class. Each call forces a full garbage collection,
        /// whether or not the release succeeded.
        /// </summary>
        private static void ReleaseObject(object obj)
        {
            try
            {
                Marshal.FinalReleaseComObject(obj);
                obj = null;
            }
            catch (Exception)
            {
                obj = null;
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
