using System;
using System.Collections.Generic;

namespace Quavilor.ValnoRia.Notification.Utility
{
    /// <summary>
    /// Reads the "Key=Value;Key=Value" launch arguments that the toast builders write.
    /// </summary>
    public static class InterProcessMessageParser
    {
        /// <summary>
        /// A part without '=' is skipped; the value runs to the end of its part, so it may hold '='.
        /// A repeated key keeps its first value.
        /// </summary>
        public static Dictionary<string, string> ArgumentToDictionary(string argument)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(argument))
            {
                return result;
            }

            foreach (var part in argument.Split(';'))
            {
                int index = part.IndexOf('=');
                if (index <= 0)
                {
                    continue;
                }

                string key = part.Substring(0, index);
                if (!result.ContainsKey(key))
                {
                    result.Add(key, part.Substring(index + 1));
                }
            }
            return result;
        }
    }
}
