// Stand-in for the Excel interop assembly (Microsoft.Office.Interop.Excel): the COM interfaces the code uses that 004's embedded copies lack.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [ComImport]
    public interface Workbook
    {
        [DispId(110)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(307)]
        object ActiveSheet { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("00024439-0000-0000-C000-000000000046")]
    [ComImport]
    public interface Shape
    {
    }
}
