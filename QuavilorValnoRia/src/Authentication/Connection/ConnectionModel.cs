/*
 * Pairs an AuthenticationConnection with an IsPhoneTrigger flag; both are set once at construction
 * and have private setters.
 */
namespace Quavilor.ValnoRia.Authentication.Connection
{
    public sealed class ConnectionModel
    {
        public AuthenticationConnection Connection { get; private set; }
        public bool IsPhoneTrigger { get; private set; }

        public ConnectionModel(AuthenticationConnection connection, bool isPhoneTrigger)
        {
            this.Connection = connection;
            IsPhoneTrigger = isPhoneTrigger;
        }
    }
}
