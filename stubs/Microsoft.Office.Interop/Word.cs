// Stand-in for the Word interop assembly (Microsoft.Office.Interop.Word): the COM interfaces the code uses that Quavilor's embedded copies lack.
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Declares only the Windows property; the Application interface in the Word interop assembly
    /// also has many other members, such as Documents and ActiveDocument.
    /// </summary>
    [ComImport, Guid("e47d9e11-dbd8-49ec-b92a-a6dd5585f638")]
    public interface Application
    {
        Windows Windows { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, Guid("0c1622f9-cec4-4478-a63a-48bc0ce5e4ef")]
    public interface Windows : IEnumerable
    {
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("6ddd2699-6639-4e63-be18-950cbbe58c7f")]
    public interface Window
    {
        string Caption { [return: MarshalAs(UnmanagedType.BStr)] get; }

        Document Document { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, Guid("1e8cec8c-1891-418e-8f71-6259e486658b")]
    public interface Document
    {
        InlineShapes InlineShapes { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, Guid("a861f935-9383-4595-afa1-26c7427e93c2")]
    public interface InlineShapes : IEnumerable
    {
        new IEnumerator GetEnumerator();

        int Count { get; }

        [return: MarshalAs(UnmanagedType.IDispatch)]
        object AddPicture([In, MarshalAs(UnmanagedType.BStr)] string FileName, [In, Optional] ref object LinkToFile, [In, Optional] ref object SaveWithDocument, [In, Optional] ref object Range);

        [return: MarshalAs(UnmanagedType.IDispatch)]
        object AddOLEObject([In, Optional] ref object ClassType, [In, Optional] ref object FileName, [In, Optional] ref object LinkToFile, [In, Optional] ref object DisplayAsIcon, [In, Optional] ref object IconFileName, [In, Optional] ref object IconIndex, [In, Optional] ref object IconLabel, [In, Optional] ref object Range);
    }

    /// <summary>
    /// Only IconLabel is declared here, whereas the interop OLEFormat interface also offers members
    /// such as ClassType and ProgID.
    /// </summary>
    [ComImport, Guid("d737765f-1368-40e0-985b-d6ce415a4456")]
    public interface OLEFormat
    {
        string IconLabel { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
