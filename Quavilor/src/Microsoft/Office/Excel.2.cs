/*
 * Embeds a file in the active sheet of an already running Excel instance. Image extensions go in
 * as pictures and every other file as an OLE object. InsertFile is the only public entry. It picks
 * the path from the extension and logs, rather than rethrows, any exception. Both insert methods
 * attach to Excel through the COM running object table and use the first open workbook whose name
 * starts the given window name. They add one shape to that workbook's active sheet and then free
 * each COM wrapper through ReleaseObject.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using Quavilor.Foundation.Diagnostics;
using ExcelInterop = Microsoft.Office.Interop.Excel;

namespace Quavilor.Microsoft.Office
{
    public class Excel
    {
        /// <summary>
        /// Extensions that take the picture path. The lowercased extension is compared
        /// case-insensitively, so ".PNG" and ".png" both match, and anything not listed is embedded
        /// as an OLE object.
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

        /// <summary>
        /// For example, "C:\a\Photo.JPG" gives ".jpg" and goes to InsertImageFile, while
        /// "notes.txt" or a path with no extension goes to InsertGeneralFile. GetActiveObject
        /// throws when no Excel instance is running. That exception, and any other, is only written
        /// to the log, and the caller gets no sign of it.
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
                    InsertImageFile(filePath, windowName);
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
            object oXL = Marshal.GetActiveObject("Excel.Application");
            ExcelInterop.Application oApp1 = (ExcelInterop.Application)oXL;
            ExcelInterop.Workbooks oWBs = oApp1.Workbooks;

            foreach (ExcelInterop.Workbook oWB in oWBs)
            {
                string wbName = oWB.Name;
                // The window name only has to start with the workbook name, and the comparison is
                // case-sensitive. For example, workbook "Book1.xlsx" matches window "Book1.xlsx -
                // Excel". The break means only the first matching workbook gets the object, and if
                // none match, nothing is inserted.
                if (wbName.Length <= windowName.Length && windowName.Substring(0, wbName.Length).Equals(wbName))
                {
                    ExcelInterop.Worksheet oWS = (ExcelInterop.Worksheet)oWB.ActiveSheet;
                    // Passing miss as the class type leaves it unspecified, so Excel builds the
                    // embedded object from the file named in the second argument.
                    oWS.Shapes.AddOLEObject(miss, filePath);
                    
                    ReleaseObject(oWS);
                    break;
                }
            }

            // oApp1 is a cast of oXL and so refers to the same COM object. The third release
            // therefore meets an already released wrapper, and any error from that is absorbed by
            // ReleaseObject's catch.
            ReleaseObject(oWBs);
            ReleaseObject(oApp1);
            ReleaseObject(oXL);
            
            oWBs = null;
            oApp1 = null;
            oXL = null;
        }

        private static void InsertImageFile(string filePath, string windowName)
        {
            object oXL;
            ExcelInterop.Application oApp1;
            ExcelInterop.Workbooks oWBs;
            float inserted_width = 0;
            float inserted_height = 0;

            // get active Excel workbook
            oXL = Marshal.GetActiveObject("Excel.Application");
            oApp1 = (ExcelInterop.Application)oXL;
            oWBs = oApp1.Workbooks;

            foreach (ExcelInterop.Workbook oWB in oWBs)
            {
                string wbName = oWB.Name;
                if (wbName.Length <= windowName.Length && windowName.Substring(0, wbName.Length).Equals(wbName))
                {
                    // The image is opened only to read its pixel size, and disposing it at once
                    // frees the file before Excel opens it. Formats that System.Drawing cannot
                    // read, such as svg, fall back to -1 so Excel keeps the file's own size.
                    try
                    {
                        using (Image img = Image.FromFile(filePath))
                        {
                            inserted_width = img.Width;
                            inserted_height = img.Height;
                        }
                    }
                    catch (Exception)
                    {
                        inserted_width = -1;
                        inserted_height = -1;
                    }

                    // insert image to active cell
                    dynamic curLeft = oApp1.ActiveCell.Left;
                    dynamic curTop = oApp1.ActiveCell.Top;
                    ExcelInterop.Worksheet oWS = (ExcelInterop.Worksheet)oWB.ActiveSheet;
                    // LinkToFile is false and SaveWithDocument is true, so the workbook keeps its
                    // own copy of the image. Pixel sizes are passed as points, so a 640 by 480
                    // image becomes a 640 by 480 point shape, and -1 keeps the picture's own size.
                    oWS.Shapes.AddPicture(filePath, global::Microsoft.Office.Core.MsoTriState.msoFalse, global::Microsoft.Office.Core.MsoTriState.msoCTrue, curLeft, curTop, inserted_width, inserted_height);
                    ReleaseObject(oWS);

                    oWS = null;
                    break;
                }
            }

            ReleaseObject(oWBs);
            ReleaseObject(oApp1);
            ReleaseObject(oXL);

            oWBs = null;
            oApp1 = null;
            oXL = null;
        }

        private static object miss = System.Reflection.Missing.Value;

        /// <summary>
        /// FinalReleaseComObject drops the runtime wrapper's reference count to zero. A non-COM
        /// argument makes it throw, which the catch ignores. The finally forces a full garbage
        /// collection after every call, so one insert runs three or four collections.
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
