/*
 * Forwards silent-authentication and session-lock notifications to the current app communication
 * channel, naming the remote method by string and passing any argument along. When no channel is
 * set, the null-conditional call drops the notification without error.
 */
using Quavilor.ApplicationModel.AppService;

namespace CompanionDeviceService
{
    public interface ICompanionDeviceServiceCallback
    {
        void OnSilentAuthenticationCompleted(string triggerCompletedEventArgsString);
		void OnSessionLocked();
    }
    public class CompanionDeviceServiceCallback : ICompanionDeviceServiceCallback
    {
        /// <summary>
        /// Each call returns a new instance; instances keep no state of their own, so any of them
        /// forwards to whichever channel is current at call time.
        /// </summary>
        public static CompanionDeviceServiceCallback CreateCallback()
        {
            return new CompanionDeviceServiceCallback();
        }
        public void OnSilentAuthenticationCompleted(string triggerCompletedEventArgsString)
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnSilentAuthenticationCompleted", new object[] { triggerCompletedEventArgsString });
        }

        public void OnSessionLocked()
        {
            AppCommunication.CurrentChannel?.RunMethod<object>(null, "OnSessionLocked", new object[] { });
        }
    }
}
