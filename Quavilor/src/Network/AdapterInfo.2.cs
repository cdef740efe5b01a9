/*
 * A plain holder for one network adapter's type label, description, name and MAC string.
 */
namespace Quavilor.Network
{
    public class AdapterInfo
    {
        public string Type { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string MAC { get; set; }
    }
}
