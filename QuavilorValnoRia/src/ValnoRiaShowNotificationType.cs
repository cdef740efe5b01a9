namespace Quavilor.ValnoRia
{
    /// <summary>
    /// How notifications are shown; stored as an int in local settings, 0 when unset.
    /// </summary>
    public enum ValnoRiaShowNotificationType
    {
    }
}
