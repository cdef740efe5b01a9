/*
 * Checks whether Windows Firewall rules whose names contain the given text are all enabled and
 * apply to every profile, using the COM firewall policy object. The matching rules are logged,
 * then inspected one by one until one fails a check. Any exception is logged and swallowed, so the
 * caller always gets a bool.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using NetFwTypeLib;

namespace Quavilor.Security
{
    public class Firewall
    {
        /// <summary>
        /// Returns false when no rule matches, or at the first matching rule that is disabled or
        /// covers fewer profiles; otherwise true. On an exception the value reached so far is
        /// returned, which is still true if the failure happens before any rule is inspected.
        /// </summary>
        public static bool RuleIsEnabledAndAllowedAllProfile(string name)
        {
            LogManager.Instance.Write("Name : " + name);
            bool isAllowed = true;
            try
            {
                // Creates the firewall policy COM object from its ProgID at run time, so no direct
                // class reference is needed.
                Type tNetFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                INetFwPolicy2 fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(tNetFwPolicy2);
                // Any rule whose name contains the text matches, case-sensitively. With no match
                // the result is false.
                IEnumerable<INetFwRule> rules = fwPolicy2.Rules.OfType<INetFwRule>().Where(x => x.Name.Contains(name));

                LogManager.Instance.Write(string.Format("Total rules : {0}", rules.Count()));
                if (!rules.Any())
                {
                    isAllowed = false;
                }
                foreach (INetFwRule rule in rules)
                {
                    LogManager.Instance.Write(string.Format("{0} | {1} | {2} | {3} | {4} | {5}",
                        rule.Name, rule.Action, rule.Direction, rule.Profiles, rule.Enabled, rule.InterfaceTypes));

                    if (!rule.Enabled)
                    {
                        isAllowed = false;
                        break;
                    }

                    // Profiles is a bit mask of Domain (1), Private (2) and Public (4), so 7 means
                    // all three. For example, a rule for Domain and Public only has 1 + 4 = 5 and
                    // fails this check.
                    if (rule.Profiles < 7)
                    {
                        isAllowed = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write(ex.StackTrace);
                LogManager.Instance.Write(ex.Message);
            }
            return isAllowed;
        }


    }
}
