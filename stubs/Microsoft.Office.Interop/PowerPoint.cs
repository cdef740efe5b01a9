// Stand-in for the PowerPoint interop assembly (Microsoft.Office.Interop.PowerPoint): the COM interfaces the code uses that 004's embedded copies lack.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("91493450-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public interface Collection
    {
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("91493444-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public interface Presentation
    {
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("91493479-5A91-11CF-8700-00AA0060263B")]
    [ComImport]
    public interface Shape
    {
    }
}
