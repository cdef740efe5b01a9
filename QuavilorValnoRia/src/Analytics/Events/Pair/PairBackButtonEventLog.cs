/*
 * SelectNewDevicesToRegister screen event with fixed id 9028 and no value or dimension.
 */
namespace Quavilor.ValnoRia.Analytics.Events.Pair
{
    public class PairBackButtonEventLog : SelectNewDevicesToRegisterEventLog
    {
        private const string PairBackButtonEventId = "9028";

        public PairBackButtonEventLog() : base(PairBackButtonEventId)
        {

        }
    }
}
