/*
 * Carries a single settable Mac string value and nothing else.
 */
namespace Quavilor.ValnoRia.Notification.Managers
{
    public class AuthenticatedCompanionDeviceInfoResult
    {
        public string Mac { get; set; }
    }
}
