// Stand-in for the Office core interop types (Microsoft.Office.Core) the code uses that Quavilor's embedded copies lack.

namespace Microsoft.Office.Core
{
    public enum MsoShapeType
    {
        msoEmbeddedOLEObject = 7
    }
}
