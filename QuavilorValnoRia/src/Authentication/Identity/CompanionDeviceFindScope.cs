/*
 * Lists search scopes for companion devices, numbered 0 to 5.
 */
namespace Quavilor.ValnoRia.Authentication.Identity
{
    public enum CompanionDeviceFindScope
    {
        User,
        AllUsers,
        App,
        UserAndApp,
        AllUsersAndApp,
        PairedOnly
    }
}
