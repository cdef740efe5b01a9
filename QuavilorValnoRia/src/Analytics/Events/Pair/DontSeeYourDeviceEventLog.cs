/*
 * SelectNewDevicesToRegister screen event with fixed id 9027, carrying no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Pair
{
    public class DontSeeYourDeviceEventLog : SelectNewDevicesToRegisterEventLog
    {
        private const string DontSeeYourDeviceEventId = "9027";

        public DontSeeYourDeviceEventLog() : base(DontSeeYourDeviceEventId)
        {

        }
    }
}
