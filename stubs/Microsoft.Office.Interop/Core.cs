// Stand-in for the Office core interop types (Microsoft.Office.Core) the code uses that 004's embedded copies lack.using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    public enum MsoShapeType
    {
        msoEmbeddedOLEObject = 7
    }
}
