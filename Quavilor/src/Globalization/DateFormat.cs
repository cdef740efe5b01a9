/*
 * Builds a date format pattern that joins a culture's month-day pattern with an abbreviated or
 * full day name, placing the day name before or after it depending on the language. Current is a
 * shared instance created on first access and bound to the UI culture at that moment; the public
 * constructor makes an instance for a named culture instead. The pattern is built on the first
 * MonthDayDayNamePattern call and then cached for that instance.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace Quavilor.Globalization
{
    public class DateFormat
    {
        private static DateFormat _current;
        private CultureInfo _culture;
        public static DateFormat Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new DateFormat();
                }
                return _current;
            }
        }
        /// <summary>
        /// Cache for the built pattern; an empty string means it has not been computed yet.
        /// </summary>
        private string _monthDayDayNamePattern = string.Empty;

        private DateFormat()
        {
            _culture = CultureInfo.CurrentUICulture;
        }

        public DateFormat(string cultureName)
        {
            // Throws CultureNotFoundException for an unknown culture name.
            _culture = new CultureInfo(cultureName);
        }

        /// <summary>
        /// English : MonthDayPattern + ", " + DayNames
        /// </summary>
        /// <returns> </returns>
        public string MonthDayDayNamePattern()
        {
            string cultureName = _culture.Name;
            DateTimeFormatInfo dTimeFinfo = _culture.DateTimeFormat;

            if (string.IsNullOrEmpty(_monthDayDayNamePattern))
            {
                string pattern = string.Empty;
                // Culture names are tested by substring, in this order, and the first match wins;
                // with a month-day pattern of "MMMM d", "fr-FR" gives "ddd MMMM d" and "en-US"
                // falls through to "ddd, MMMM d".
                if (cultureName.Contains("ko"))
                {
                    // dddd is the full day name; the other branches use ddd, the abbreviated name.
                    pattern = dTimeFinfo.MonthDayPattern + " dddd";
                }
                else if (cultureName.Contains("tr"))
                {
                    pattern = dTimeFinfo.MonthDayPattern + " ddd";
                }
                else if (cultureName.Contains("zh") || cultureName.Contains("az") || cultureName.Contains("hi") || cultureName.Contains("kk"))
                {
                    pattern = dTimeFinfo.MonthDayPattern + ", ddd";
                }
                else if (cultureName.Contains("ja"))
                {
                    pattern = dTimeFinfo.MonthDayPattern + "(ddd)";
                }
                else if (cultureName.Contains("da"))
                {
                    pattern = "ddd. " + dTimeFinfo.MonthDayPattern;
                }
                else if (cultureName.Contains("fr") || cultureName.Contains("it") || cultureName.Contains("nl") || cultureName.Contains("nb") || cultureName.Contains("sv"))
                {
                    pattern = "ddd " + dTimeFinfo.MonthDayPattern;
                }
                else
                {
                    // Any other culture, including the invariant culture whose Name is empty, gets
                    // the day name first followed by a comma.
                    pattern = "ddd, " + dTimeFinfo.MonthDayPattern;
                }

                _monthDayDayNamePattern = pattern;
            }
            return _monthDayDayNamePattern;
        }
    }
}
