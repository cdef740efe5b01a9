/*
 * SelectNewDevicesToRegister screen event with fixed id 9047, even though it lives in the Pair
 * namespace.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Pair
{
    public class PairSettingsMenuEventLog : SelectNewDevicesToRegisterEventLog
    {
        private const string PairSettingsMenuEventId = "9047";

        public PairSettingsMenuEventLog() : base(PairSettingsMenuEventId)
        {

        }
    }
}
