// Stand-in for the Word interop assembly (Microsoft.Office.Interop.Word): the COM interfaces the code uses that 004's embedded copies lack.
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020970-0000-0000-C000-000000000046")]
    [ComImport]
    public interface Application
    {
        [DispId(2)]
        Windows Windows { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020961-0000-0000-C000-000000000046")]
    [ComImport]
    public interface Windows : IEnumerable
    {
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020962-0000-0000-C000-000000000046")]
    [ComImport]
    public interface Window
    {
        [DispId(0)]
        string Caption { [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(2)]
        Document Document { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("0002096B-0000-0000-C000-000000000046")]
    [ComImport]
    public interface Document
    {
        [DispId(319)]
        InlineShapes InlineShapes { [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("000209A9-0000-0000-C000-000000000046")]
    [ComImport]
    public interface InlineShapes : IEnumerable
    {
        [DispId(-4)]
        new IEnumerator GetEnumerator();

        [DispId(2)]
        int Count { get; }

        [DispId(100)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object AddPicture([In, MarshalAs(UnmanagedType.BStr)] string FileName, [In, Optional] ref object LinkToFile, [In, Optional] ref object SaveWithDocument, [In, Optional] ref object Range);

        [DispId(24)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object AddOLEObject([In, Optional] ref object ClassType, [In, Optional] ref object FileName, [In, Optional] ref object LinkToFile, [In, Optional] ref object DisplayAsIcon, [In, Optional] ref object IconFileName, [In, Optional] ref object IconIndex, [In, Optional] ref object IconLabel, [In, Optional] ref object Range);
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00020933-0000-0000-C000-000000000046")]
    [ComImport]
    public interface OLEFormat
    {
        [DispId(7)]
        string IconLabel { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
