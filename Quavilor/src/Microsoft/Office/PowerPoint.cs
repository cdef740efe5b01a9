/*
 * Inserts a file into the slide shown in an already running PowerPoint window. InsertFile chooses
 * by extension: images become pictures, video and audio become media objects, and everything else
 * becomes an embedded OLE object. Each route takes the first document window whose caption is a
 * prefix of windowName and adds the shape to that window's current slide. It then calls
 * DeleteTempFile on the slide's shapes to remove one embedded "Package" object. COM wrappers are
 * freed through ReleaseObject, and any exception is caught and logged by InsertFile.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Office.Interop.PowerPoint;
using System.Drawing;
using Quavilor.Storage;
using Quavilor.Foundation.Diagnostics;
using Microsoft.Office.Core;

namespace Quavilor.Microsoft.Office
{
    #pragma warning disable

    public class PowerPoint
    {
        private static object miss = Missing.Value;

        public static void InsertFile(string filePath, string windowName)
        {
            try
            {
                string extension = FileManager.GetExtensionWithoutDot(filePath);
                LogManager.Instance.Write("extension : " + extension);
                if (MediaFile.IsImageFile(extension))
                {
                    InsertImageFile(filePath, windowName);
                }
                else if (MediaFile.IsVideoOrAudioFile(extension))
                {
                    InsertMediaFile(filePath, windowName);
                }
                else
                {
                    InsertGeneralFile(filePath, windowName);
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Write("Exception : " + e.Message);
            }
        }

        private static void InsertGeneralFile(string filePath, string windowName)
        {
            object powerPointCtrlAppObj = Marshal.GetActiveObject("PowerPoint.Application");
            global::Microsoft.Office.Interop.PowerPoint.Application powerPointApp = (global::Microsoft.Office.Interop.PowerPoint.Application)powerPointCtrlAppObj;
            global::Microsoft.Office.Interop.PowerPoint.DocumentWindows powerDocs = powerPointApp.Windows;
            foreach (global::Microsoft.Office.Interop.PowerPoint.DocumentWindow PPX in powerDocs)
            {
                string caption = PPX.Caption;
                LogManager.Instance.Write("caption : " + caption + " | windowName : " + windowName);
                // The caption must be a prefix of windowName, for example "Deck" against "Deck -
                // PowerPoint". Checking the length first keeps Substring in range, and the break
                // keeps only the first matching window.
                if (caption.Length <= windowName.Length
                &&  windowName.Substring(0, caption.Length) == caption)
                {
                    // Uses the slide currently shown in that window's view.
                    Slide powerSlide = PPX.View.Slide;
                    // Runs before the shape is added, because the new shape is itself a Package
                    // object and would be the one deleted.
                    DeleteTempFile(powerSlide.Shapes);
                    // Embeds the file rather than linking it, at the slide's top-left corner,
                    // shown as content rather than an icon; -1 width and height let PowerPoint
                    // choose the size.
                    powerSlide.Shapes.AddOLEObject(0, 0, -1, -1, "", filePath, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse);
                    ReleaseObject(powerSlide);
                    break;
                }
            }

            ReleaseObject(powerDocs);
            ReleaseObject(powerPointApp);
            ReleaseObject(powerPointCtrlAppObj);

            powerDocs = null;
            powerPointApp = null;
            powerPointCtrlAppObj = null;
        }

        private static void InsertImageFile(string filePath, string windowName)
        {
            object powerPointCtrlAppObj;
            global::Microsoft.Office.Interop.PowerPoint.Application powerPointApp;
            global::Microsoft.Office.Interop.PowerPoint.DocumentWindows powerDocs;
            float imageWidth = 0, imageHeight = 0;

            powerPointCtrlAppObj = Marshal.GetActiveObject("PowerPoint.Application");
            powerPointApp = (global::Microsoft.Office.Interop.PowerPoint.Application)powerPointCtrlAppObj;
            powerDocs = powerPointApp.Windows;
            foreach (global::Microsoft.Office.Interop.PowerPoint.DocumentWindow PPX in powerDocs)
            {
                string caption = PPX.Caption;
                LogManager.Instance.Write("caption : " + caption + " | windowName : " + windowName);
                if (caption.Length <= windowName.Length
                && windowName.Substring(0, caption.Length) == caption)
                {
                    // Only the pixel size is read, and disposing releases the file lock before
                    // PowerPoint opens the same path.
                    using (Image img = Image.FromFile(filePath))
                    {
                        imageWidth = img.Width;
                        imageHeight = img.Height;
                    }
                    
                    Slide powerSlide = PPX.View.Slide;
                    // Embeds a copy saved with the presentation at the top-left corner, with the
                    // pixel counts taken as point sizes.
                    powerSlide.Shapes.AddPicture(filePath, MsoTriState.msoFalse, MsoTriState.msoCTrue, 0, 0, imageWidth, imageHeight);
                    // The picture just added is not an embedded OLE object, so the scan can only
                    // remove a "Package" object already on the slide.
                    DeleteTempFile(powerSlide.Shapes);
                    ReleaseObject(powerSlide);
                    break;
                }
            }

            ReleaseObject(powerDocs);
            ReleaseObject(powerPointApp);
            ReleaseObject(powerPointCtrlAppObj);

            powerDocs = null;
            powerPointApp = null;
            powerPointCtrlAppObj = null;
        }

        private static void InsertMediaFile(string filePath, string windowName)
        {
            object powerPointCtrlAppObj = Marshal.GetActiveObject("PowerPoint.Application");
            global::Microsoft.Office.Interop.PowerPoint.Application powerPointApp = (global::Microsoft.Office.Interop.PowerPoint.Application)powerPointCtrlAppObj;
            global::Microsoft.Office.Interop.PowerPoint.DocumentWindows powerDocs = powerPointApp.Windows;
            foreach (global::Microsoft.Office.Interop.PowerPoint.DocumentWindow PPX in powerDocs)
            {
                string caption = PPX.Caption;
                LogManager.Instance.Write("caption : " + caption + " | windowName : " + windowName);
                if (caption.Length <= windowName.Length
                && windowName.Substring(0, caption.Length) == caption)
                {
                    Slide powerSlide = PPX.View.Slide;

                    // use default size.
                    powerSlide.Shapes.AddMediaObject2(filePath, MsoTriState.msoFalse, MsoTriState.msoCTrue, 0, 0, -1, -1);

                    // The new media shape is not a "Package" object, so the scan leaves it and
                    // removes an existing one.
                    DeleteTempFile(powerSlide.Shapes);
                    ReleaseObject(powerSlide);
                    break;
                }
            }

            ReleaseObject(powerDocs);
            ReleaseObject(powerPointApp);
            ReleaseObject(powerPointCtrlAppObj);

            powerDocs = null;
            powerPointApp = null;
            powerPointCtrlAppObj = null;
        }

        /// <summary>
        /// Walks the 1-based COM collection from its last index down to 1. It deletes the first
        /// embedded OLE object whose ProgID is "Package", so at most one shape is removed, the
        /// highest-indexed match.
        /// </summary>
        private static void DeleteTempFile(global::Microsoft.Office.Interop.PowerPoint.Shapes shapes)
        {
            for (int i = shapes.Count; i >0; i--)
            {
                dynamic cs = shapes[i];
                
                // cs is dynamic, so Type is cast to MsoShapeType before comparing; shapes of every
                // other type are skipped.
                if (cs != null && (global::Microsoft.Office.Core.MsoShapeType)cs.Type == global::Microsoft.Office.Core.MsoShapeType.msoEmbeddedOLEObject)
                {
                    // When OLEFormat is null, the null-conditional yields null and the comparison
                    // fails instead of throwing.
                    if (cs.OLEFormat?.ProgID == "Package")  // file types are "MediaPlayer.MediaPlayer.1"(audio & video) & "Package" (pdf or some file, and image)
                    {
                        LogManager.Instance.Write("");
                        cs.Delete();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Drops the wrapper's COM reference count to zero. Any exception is swallowed, and a full
        /// garbage collection runs on every call.
        /// </summary>
        private static void ReleaseObject(object obj)
        {
            try
            {
                Marshal.FinalReleaseComObject(obj);
                obj = null;
            }
            catch (Exception ex)
            {
                obj = null;
                return;
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
