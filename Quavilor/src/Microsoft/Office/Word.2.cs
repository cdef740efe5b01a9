/*
 * Inserts a file into documents open in an already running Word instance. InsertFile picks the
 * route by extension: image types go in as pictures and everything else as an OLE object. Both
 * insert routines attach to Word through the running object table and walk every open document
 * whose name is a prefix of windowName. In each one they replace a placeholder inline shape whose
 * OLE icon label equals tempFileName, or else append a new shape. Afterwards the COM references
 * are fully released and a garbage collection is forced.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Quavilor.Foundation.Diagnostics;

using Microsoft.Office.Interop.Word;

namespace Quavilor.Microsoft.Office
{
    public class Word
    {
        #region Variables

        /// <summary>
        /// Lowercase dotted extensions, matched against Path.GetExtension output. Any extension not
        /// listed, including none, takes the OLE route.
        /// </summary>
        private static string[] _supportedImageTypeFilter = new[] {
            ".svg", ".emf", ".wmf", ".jpeg", ".jpg", ".jfif", ".jpe", 
            ".png", ".bmp", ".dib", ".rle", ".gif", ".emz", ".wmz", ".pcz",
            ".tif", ".tiff"
        };

        /// <summary>
        /// Passed by ref where the interop signatures take optional arguments, so Word applies its
        /// own defaults.
        /// </summary>
        private static object miss = global::System.Reflection.Missing.Value;
        #endregion

        #region for OLE

        /// <summary>
        /// Shapes whose OLE icon label equals this value are treated as placeholders and deleted
        /// before the new file is added.
        /// </summary>
        private static readonly string tempFileName = "~ValnoRia.tmp";

        #endregion

        #region Functions

        public static void InsertFile(string filePath, string windowName)
        {
            try
            {
                // A path with no extension gives an empty string, which matches no entry. A null
                // path makes ToLower throw, and the catch below only logs it.
                var extension = global::System.IO.Path.GetExtension(filePath).ToLower();
                LogManager.Instance.Write($"extension : {extension}");

                // FirstOrDefault returning non-null works as a membership test. ToLower has
                // already normalised case, so the ignore-case comparison is a second guard.
                if(_supportedImageTypeFilter.FirstOrDefault(x => string.Compare(x, extension, StringComparison.OrdinalIgnoreCase) == 0) != null)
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

        /// <summary>
        /// Marshal.GetActiveObject throws if no Word instance is registered. That exception reaches
        /// InsertFile's catch and is logged, and the release calls at the end are skipped.
        /// </summary>
        private static void InsertGeneralFile(string filePath, string windowName)
        {

            Object obj = Marshal.GetActiveObject("Word.Application");
            Application Word = (Application)obj;

            Documents Docs = Word.Documents;

            // This flag is shared across documents and not reset per document. Once one document's
            // placeholder is replaced, a later matching document gets a new shape only if it has a
            // placeholder too.
            bool isIconShapeValid = false;

            foreach (Document Doc in Docs)
            {
                string docName = Doc.Name;

                // Prefix match against the window caption: a document named "Report.docx" matches
                // a windowName of "Report.docx - Word". The length check keeps Substring from
                // throwing when the name is longer than the caption.
                if (docName.Length <= windowName.Length && windowName.Substring(0, docName.Length) == docName)
                {
                    InlineShapes Ils = Doc.InlineShapes;
                    if(Ils != null && Ils.Count > 0)
                    {
                        foreach(InlineShape Il in Ils)
                        {
                            if(Il.OLEFormat?.IconLabel == tempFileName)
                            {
                                // The loop breaks right after the delete and add, so the
                                // collection is not enumerated again after it changes. As a
                                // result, only the first placeholder in a document is replaced.
                                Il.Delete();
                                Doc.InlineShapes.AddOLEObject(ref miss, filePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                                isIconShapeValid = true;
                                break;
                            }
                        }
                    }

                    if(!isIconShapeValid)
                    {
                        Doc.InlineShapes.AddOLEObject(ref miss, filePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                }
            }

            // Docs is released before the application object it was obtained from.
            ReleaseObject(Docs);
            ReleaseObject(Word);
            ReleaseObject(obj);

            // Clean Up!
            Docs = null;
            Word = null;
            obj = null;

        }

        /// <summary>
        /// Follows the same flow as InsertGeneralFile, but adds the file as an inline picture
        /// rather than an OLE object.
        /// </summary>
        private static void InsertImageFile(string filePath, string windowName)
        {

            LogManager.Instance.Write("");
            Object obj = Marshal.GetActiveObject("Word.Application");
            Application Word = (Application)obj;

            Documents Docs = Word.Documents;

            bool isIconShapeValid = false;

            foreach (Document Doc in Docs)
            {
                string docName = Doc.Name;

                if (docName.Length <= windowName.Length && windowName.Substring(0, docName.Length) == docName)
                {
                    InlineShapes Ils = Doc.InlineShapes;
                    if(Ils != null && Ils.Count > 0)
                    {
                        foreach(InlineShape Il in Ils)
                        {
                            if(Il.OLEFormat?.IconLabel == tempFileName)
                            {
                                Il.Delete();
                                // Ils is the same document's InlineShapes collection that the
                                // fallback below uses through Doc.
                                Ils.AddPicture(filePath, ref miss, ref miss, ref miss);

                                isIconShapeValid = true;
                                break;
                            }
                        }
                    }

                    if(!isIconShapeValid)
                    {
                        Doc.InlineShapes.AddPicture(filePath, ref miss, ref miss, ref miss);
                    }
                }
            }

            ReleaseObject(Docs);
            ReleaseObject(Word);
            ReleaseObject(obj);


            // Clean Up!
            Docs = null;
            Word = null;
            obj = null;

        }

        /// <summary>
        /// FinalReleaseComObject drops the runtime callable wrapper's reference count to zero at
        /// once. Any failure, such as a non-COM argument, is swallowed, and GC.Collect runs either
        /// way so the released wrapper can be collected.
        /// </summary>
        private static void ReleaseObject(object obj)
        {
            try
            {
                global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(obj);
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
        #endregion

    }
}
