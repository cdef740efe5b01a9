namespace Quavilor.ValnoRia.Authentication.Identity
{
    /// <summary>
    /// Push service that a companion device's SMP push token belongs to.
    /// </summary>
    public enum SMPTokenType
    {
        FCM,
        SPP,
    }
}
