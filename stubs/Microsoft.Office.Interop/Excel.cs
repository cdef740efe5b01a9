// Stand-in for the Excel interop assembly (Microsoft.Office.Interop.Excel): the COM interfaces the code uses that Quavilor's embedded copies lack.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport, Guid("db6ee464-a07b-4e20-bcab-521c9269358c")]
    public interface Workbook
    {
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }

        object ActiveSheet { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }

    [ComImport, Guid("622796a5-9407-47ef-a81d-b2e26f8e0d01")]
    public interface Shape
    {
    }
}
