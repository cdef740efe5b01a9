/*
 * Connection transports the program tells apart, from Bluetooth at 0 to Cdf at 4.
 */
using Quavilor.ValnoRia.Authentication.Connection;

namespace Quavilor.ValnoRia
{
    public enum ValnoRiaConnectionType
    {
        Bluetooth,
        WiFi,
        Usb,
        WiFiDirect,
        Cdf,
    }
}
