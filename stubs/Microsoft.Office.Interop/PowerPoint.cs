// Stand-in for the PowerPoint interop assembly (Microsoft.Office.Interop.PowerPoint): the COM interfaces the code uses that Quavilor's embedded copies lack.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.PowerPoint
{
    [ComImport, Guid("057be3ee-ac1d-4051-9101-3733e6978077")]
    public interface Collection
    {
    }

    [ComImport, Guid("11832438-6f4c-4701-b89e-975f86230b8f")]
    public interface Presentation
    {
    }

    [ComImport, Guid("96479f39-2b56-4719-9d04-469fd309d0cd")]
    public interface Shape
    {
    }
}
