namespace Quavilor.ValnoRia.Authentication.Protocol
{
    /// <summary>
    /// FCM message priority; the member name is sent in lower case.
    /// </summary>
    public enum FcmPriorityType
    {
        High,
    }
}
