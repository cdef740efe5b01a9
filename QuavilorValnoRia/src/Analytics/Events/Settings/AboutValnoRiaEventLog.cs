/*
 * Settings event with id 9037 that records which About menu entry was chosen. The string must
 * match one of the four menu constants and is stored verbatim as a custom dimension.
 */
using QuavilorAnalyticsCommon.Domain.Entities;
using System;
using System.Collections.Generic;

namespace Quavilor.ValnoRia.Analytics.Events.Settings
{
    public class AboutValnoRiaEventLog : SettingsEventLog
    {
        public const string AboutValnoRiaMenuKey = "About Menu";

        public const string TermsOfService = "Terms of service";
        public const string OpenSourceLicense = "Open source license";
        public const string MoreInformation = "More Information";
        public const string FAQ = "FAQ";

        private const string AboutValnoRiaEventId = "9037";
        /// <summary>
        /// Each event instance builds this list from the four constants. Contains uses an ordinal,
        /// case-sensitive string match, so "faq" is rejected. A null menu is also rejected, because
        /// the list holds no null.
        /// </summary>
        private readonly List<string> AboutMenuList = new List<string> { TermsOfService, OpenSourceLicense, MoreInformation, FAQ };

        private const string ExceptionMessage = "There is no menu in About.";

        public AboutValnoRiaEventLog(string aboutMenu) : base(AboutValnoRiaEventId)
        {
            if (OutOfRange(aboutMenu))
            {
                throw new ArgumentOutOfRangeException(aboutMenu, ExceptionMessage);
            }

            SetCustomDimension(new CustomDimension().AddEntry(AboutValnoRiaMenuKey, aboutMenu));
        }

        private bool OutOfRange(string aboutMenu)
        {
            return !AboutMenuList.Contains(aboutMenu);
        }
    }
}
