// Stand-in for the Windows Runtime namespace Windows.ApplicationModel.Resources (app strings read from a .resw file beside the program).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Windows.ApplicationModel.Resources
{
    /// <summary>
    /// Reads the strings of "Resources.resw" (the resx format) from the program's base directory, or from
    /// Strings\&lt;UI culture&gt;\ or Strings\en-US\ below it. A missing string is the empty string.
    /// </summary>
    public sealed class ResourceLoader
    {
        private static readonly object CacheLock = new object();
        private static Dictionary<string, string> _strings;

        private ResourceLoader()
        {
        }

        public static ResourceLoader GetForViewIndependentUse() => new ResourceLoader();

        private static Dictionary<string, string> Strings
        {
            get
            {
                lock (CacheLock)
                {
                    if (_strings == null) _strings = Load();
                    return _strings;
                }
            }
        }

        private static Dictionary<string, string> Load()
        {
            var strings = new Dictionary<string, string>();
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(baseDirectory, "Resources.resw"),
                Path.Combine(baseDirectory, "Strings", CultureInfo.CurrentUICulture.Name, "Resources.resw"),
                Path.Combine(baseDirectory, "Strings", "en-US", "Resources.resw"),
            };
            foreach (var file in candidates)
            {
                if (!File.Exists(file)) continue;
                try
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    foreach (XmlElement data in doc.GetElementsByTagName("data"))
                    {
                        var value = data["value"];
                        if (value != null) strings[data.GetAttribute("name")] = value.InnerText;
                    }
                    break;
                }
                catch (XmlException)
                {
                }
            }
            return strings;
        }

        public string GetString(string resource)
        {
            string value;
            return resource != null && Strings.TryGetValue(resource, out value) ? value : string.Empty;
        }
    }
}
