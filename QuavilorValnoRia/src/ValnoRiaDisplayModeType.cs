namespace Quavilor.ValnoRia
{
    /// <summary>
    /// Display mode of the app; stored as an int in local settings, 0 when unset.
    /// </summary>
    public enum ValnoRiaDisplayModeType
    {
    }
}
