/*
 * Pair screen event with fixed id 1012, logged under screen id SF_PC_002 with no value.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Pair
{
    public class ManageYourRegisteredDevicesEventLog : PairEventLog
    {
        private const string ManageYourRegisteredDevicesEventId = "1012";

        public ManageYourRegisteredDevicesEventLog() : base(ManageYourRegisteredDevicesEventId)
        {

        }
    }
}
