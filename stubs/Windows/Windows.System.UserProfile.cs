// Stand-in for the Windows Runtime namespace Windows.System.UserProfile (the user's languages, from the current UI culture).
using System.Collections.Generic;
using System.Globalization;

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        public static IReadOnlyList<string> Languages
        {
            get
            {
                var name = CultureInfo.CurrentUICulture.Name;
                return new[] { string.IsNullOrEmpty(name) ? "en-US" : name };
            }
        }
    }
}
