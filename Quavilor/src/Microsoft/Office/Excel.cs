/*
 * Embeds a file into the active sheet of an already running Excel instance. InsertFile picks the
 * route by extension. Image files become pictures placed at the active cell and sized to the
 * image. Any other file becomes an OLE object. Both routes use the first open workbook whose name
 * is a prefix of windowName, then free their COM wrappers through ReleaseObject. Exceptions, such
 * as when no Excel is running, are caught and logged by InsertFile and never reach the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using System.Drawing;
using Quavilor.Storage;
using Quavilor.Foundation.Diagnostics;
using Microsoft.Office.Core;

namespace Quavilor.Microsoft.Office
{
    #pragma warning disable

    public class Excel
    {
        /// <summary>
        /// Passed for an optional COM argument so Excel applies its own default, which here is the
        /// OLE class type.
        /// </summary>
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
            object ieCtrlAppObj = Marshal.GetActiveObject("Excel.Application");
            global::Microsoft.Office.Interop.Excel.Application excelApp = (global::Microsoft.Office.Interop.Excel.Application)ieCtrlAppObj;
            global::Microsoft.Office.Interop.Excel.Workbooks excelBooks = excelApp.Workbooks;

            foreach (global::Microsoft.Office.Interop.Excel.Workbook EXB in excelBooks)
            {
                // Matches when the workbook name returned by FileManager is a prefix of
                // windowName, and the length test keeps Substring in range. For example, "Budget"
                // against "Budget - Excel" compares the first 6 characters and matches. The break
                // keeps only the first match.
                if ( FileManager.GetFileNameWithoutExtension(EXB.Name).Length <= windowName.Length
                    && windowName.Substring(0, FileManager.GetFileNameWithoutExtension(EXB.Name).Length) == FileManager.GetFileNameWithoutExtension(EXB.Name))
                {
                    global::Microsoft.Office.Interop.Excel.Worksheet excelWorksheet = (global::Microsoft.Office.Interop.Excel.Worksheet)EXB.ActiveSheet;
                    excelWorksheet.Shapes.AddOLEObject(miss, filePath);
                    ReleaseObject(excelWorksheet);
                    break;
                }
            }

            // Released in reverse order of acquisition; excelApp and ieCtrlAppObj are the same
            // object under two types.
            ReleaseObject(excelBooks);
            ReleaseObject(excelApp);
            ReleaseObject(ieCtrlAppObj);

            excelBooks = null;
            excelApp = null;
            ieCtrlAppObj = null;
        }

        private static void InsertImageFile(string filePath, string windowName)
        {
            object ieCtrlAppObj;
            global::Microsoft.Office.Interop.Excel.Application excelApp;
            global::Microsoft.Office.Interop.Excel.Workbooks excelBooks;
            float imageWidth = 0, imageHeight = 0;

            ieCtrlAppObj = Marshal.GetActiveObject("Excel.Application");
            excelApp = (global::Microsoft.Office.Interop.Excel.Application)ieCtrlAppObj;
            excelBooks = excelApp.Workbooks;
            foreach (global::Microsoft.Office.Interop.Excel.Workbook EXB in excelBooks)
            {
                if (FileManager.GetFileNameWithoutExtension(EXB.Name).Length <= windowName.Length
                && windowName.Substring(0, FileManager.GetFileNameWithoutExtension(EXB.Name).Length) == FileManager.GetFileNameWithoutExtension(EXB.Name))
                {
                    // Only the pixel size is read, and disposing at once drops the file lock that
                    // Image.FromFile holds before Excel opens the same path.
                    using (Image img = Image.FromFile(filePath))
                    {
                        imageWidth = img.Width;
                        imageHeight = img.Height;
                    }

                    // ActiveCell belongs to the application, not to EXB, so the anchor is the
                    // active cell of whichever window is active.
                    dynamic left = excelApp.ActiveCell.Left;
                    dynamic top = excelApp.ActiveCell.Top;

                    global::Microsoft.Office.Interop.Excel.Worksheet excelWorksheet = (global::Microsoft.Office.Interop.Excel.Worksheet)EXB.ActiveSheet;
                    // Embeds a copy saved with the workbook rather than a link. Pixel counts are
                    // passed as points, so a 640 by 480 image becomes 640 by 480 points.
                    excelWorksheet.Shapes.AddPicture(filePath, MsoTriState.msoFalse, MsoTriState.msoCTrue, left, top, imageWidth, imageHeight);

                    ReleaseObject(excelWorksheet);
                    excelWorksheet = null;

                    break;
                }
            }

            ReleaseObject(excelBooks);
            ReleaseObject(excelApp);
            ReleaseObject(ieCtrlAppObj);

            excelBooks = null;
            excelApp = null;
            ieCtrlAppObj = null;
        }

        /// <summary>
        /// Drops the wrapper's COM reference count to zero. A non-COM argument makes
        /// FinalReleaseComObject throw, which is swallowed, and a full garbage collection runs on
        /// every call either way.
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
