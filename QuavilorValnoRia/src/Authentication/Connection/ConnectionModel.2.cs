/*
 * Pairs an AuthenticationConnection with an IsPhoneTrigger flag; both are set once in the
 * constructor and cannot be changed from outside the class.
 */
using Quavilor.ValnoRia;

namespace Quavilor.ValnoRia.Authentication.Connection
{
    public sealed class ConnectionModel
    {
        public AuthenticationConnection Connection { get; private set; }
        public bool IsPhoneTrigger { get; private set; }

        public ConnectionModel(AuthenticationConnection connection, bool isPhoneTrigger)
        {
            this.Connection = connection;
            this.IsPhoneTrigger = isPhoneTrigger;
        }
    }
}
