// Stand-in for the Windows Firewall COM type library (NetFwTypeLib): the policy and rule interfaces the code reads.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        int Profiles { get; set; }
        bool Enabled { get; set; }
        string InterfaceTypes { get; set; }
    }

    public interface INetFwRules : IEnumerable
    {
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }
}
