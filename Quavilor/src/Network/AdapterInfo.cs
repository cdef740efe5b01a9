/*
 * Plain data holder with four settable string properties and no validation or behavior of its own.
 */
using System;
using System.Net.NetworkInformation;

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
