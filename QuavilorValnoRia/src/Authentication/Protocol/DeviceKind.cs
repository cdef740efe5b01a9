namespace Quavilor.ValnoRia.Authentication.Protocol
{
    /// <summary>
    /// Kind of the peer device, cast directly from the "deviceType" number of a packet, so the
    /// values follow that number (a phone sends 0).
    /// </summary>
    public enum DeviceKind
    {
        Unknown = -1,
        Phone = 0,
    }
}
