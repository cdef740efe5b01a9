/*
 * Inserts a file into an open document of a running Word instance, choosing the window by its
 * caption. InsertFile sends image extensions to AddPicture and everything else to AddOLEObject.
 * Both paths then remove one inline shape whose OLE icon label equals the temporary file name, and
 * release the COM objects they took. Any exception, such as having no running instance, is logged
 * and swallowed.
 */
using System;
using System.Runtime.InteropServices;
using Quavilor.Foundation.Diagnostics;
using Quavilor.Storage;
using Microsoft.Office.Interop.Word;

namespace Quavilor.Microsoft.Office
{
    public class Word
    {
        /// <summary>
        /// Missing.Value, passed by ref, stands for the omitted optional ClassType argument of
        /// AddOLEObject.
        /// </summary>
        private static object miss = global::System.Reflection.Missing.Value;
        private static readonly string tempFileName = "~ValnoRia.tmp";

        #region Public Method

        public static void InsertFile(string filePath, string windowName)
        {
            try
            {
                string extension = FileManager.GetExtensionWithoutDot(filePath);
                LogManager.Instance.Write($"extension : {extension}");

                if (MediaFile.IsImageFile(extension))
                {
                    InsertImageFile(filePath, windowName);
                }
                else
                {
                    InsertGeneralFile(filePath, windowName);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write($"Exception : {ex.Message}");
            }
        }

        #endregion
        #region Private Method

        private static void InsertGeneralFile(string filePath, string windowName)
        {
            // GetActiveObject attaches to an already running instance and throws if none is
            // registered; InsertFile catches that.
            object cast = Marshal.GetActiveObject("Word.Application");
            global::Microsoft.Office.Interop.Word.Application enumApplication = (global::Microsoft.Office.Interop.Word.Application)cast;
            global::Microsoft.Office.Interop.Word.Windows enumWindowses = enumApplication.Windows;
            foreach (global::Microsoft.Office.Interop.Word.Window enumWindow in enumWindowses)
            {
                string caption = enumWindow.Caption;
                LogManager.Instance.Write($"caption : {caption} | windowName : {windowName}");

                // A window matches when its caption is a prefix of windowName, so caption "Report"
                // matches "Report - Editor". The length test runs first so that Substring never
                // reads past the end of windowName.
                if (caption.Length <= windowName.Length && windowName.Substring(0, caption.Length) == caption)
                {
                    if (enumWindow.Document == null)
                    {
                        // Only the first matching window is tried; if it has no document, the
                        // search stops without inserting anything.
                        break;
                    }

                    global::Microsoft.Office.Interop.Word.InlineShapes inlineShapes = enumWindow.Document.InlineShapes;
                    if (inlineShapes != null)
                    {
                        inlineShapes.AddOLEObject(ref miss, filePath);
                    }

                    // Runs right after the insert so that a shape labelled with the temporary name
                    // does not remain in the document.
                    DeleteTempFile(inlineShapes);

                    break;
                }
            }

            // cast and enumApplication are the same object, so it is released twice; ReleaseObject
            // swallows any exception from that.
            ReleaseObject(enumWindowses);
            ReleaseObject(enumApplication);
            ReleaseObject(cast);
            enumWindowses = null;
            enumApplication = null;
            cast = null;
        }

        private static void InsertImageFile(string filePath, string windowName)
        {
            object cast = Marshal.GetActiveObject("Word.Application");
            global::Microsoft.Office.Interop.Word.Application enumApplication = (global::Microsoft.Office.Interop.Word.Application)cast;
            global::Microsoft.Office.Interop.Word.Windows enumWindowses = enumApplication.Windows;
            foreach (global::Microsoft.Office.Interop.Word.Window enumWindow in enumWindowses)
            {
                string caption = enumWindow.Caption;
                LogManager.Instance.Write($"caption : {caption} | windowName : {windowName}");

                if (caption.Length <= windowName.Length && windowName.Substring(0, caption.Length) == caption)
                {
                    if (enumWindow.Document == null)
                    {
                        break;
                    }

                    global::Microsoft.Office.Interop.Word.InlineShapes inlineShapes = enumWindow.Document.InlineShapes;
                    if (inlineShapes != null)
                    {
                        inlineShapes.AddPicture(filePath);
                    }

                    DeleteTempFile(inlineShapes);

                    break;
                }
            }

            ReleaseObject(enumWindowses);
            ReleaseObject(enumApplication);
            ReleaseObject(cast);
            enumWindowses = null;
            enumApplication = null;
            cast = null;
        }

        private static void DeleteTempFile(global::Microsoft.Office.Interop.Word.InlineShapes inlineShapes)
        {
            if (inlineShapes != null && inlineShapes.Count > 0)
            {
                foreach (global::Microsoft.Office.Interop.Word.InlineShape inlineShape in inlineShapes)
                {
                    // The null-conditional makes a shape without an OLE format compare unequal
                    // instead of throwing.
                    if (inlineShape.OLEFormat?.IconLabel == tempFileName)
                    {
                        inlineShape.Delete();
                        // Stops after one deletion, so at most one shape is removed and the
                        // collection is not enumerated after it has changed.
                        break;
                    }
                }
            }
        }

        private static void ReleaseObject(object obj)
        {
            try
            {
                // FinalReleaseComObject drops the runtime wrapper's whole reference count at once.
                Marshal.FinalReleaseComObject(obj);
                obj = null;
            }
            catch (Exception)
            {
                obj = null;
            }
            finally
            {
                // Runs after every release attempt, failed or not, and forces a collection.
                GC.Collect();
            }
        }

        #endregion
    }
}
