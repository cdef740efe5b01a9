/*
 * Registration event with id 7001 that records two entries in one CustomDimension: the computer
 * manufacturer type as its integer value and the passkey result, Cancel (0) or OK (1).
 */
using Quavilor.ValnoRia.Authentication.Protocol;
using QuavilorAnalyticsCommon.Domain.Entities;
using System;

namespace Quavilor.ValnoRia.Analytics.Events.Registration
{
    public class RegistrationPasskeyChoiceEventLog : RegistrationEventLog
    {
        public const string ComputerManufacturerTypeKey = "Computer Manufacturer Type";
        public const string RegistrationPasskeyResultKey = "Registration Passkey Result";
        public const int Cancel = 0;
        public const int OK = 1;

        private const string RegistrationPasskeyChoiceEventId = "7001";

        private const string ExceptionMessage = "The result value must be 0 or 1.";

        public RegistrationPasskeyChoiceEventLog(ManufacturerType type, int result) : base(RegistrationPasskeyChoiceEventId)
        {
            // Only the result is validated; the ManufacturerType is cast to int as given, so any
            // enum value, including an unnamed one, is logged.
            if (OutOfRange(result))
            {
                throw new ArgumentOutOfRangeException(result.ToString(), ExceptionMessage);
            }

            // For example, a type with value 2 and result OK gives entries [Computer Manufacturer
            // Type, 2] and [Registration Passkey Result, 1].
            SetCustomDimension(new CustomDimension().AddEntry(ComputerManufacturerTypeKey, ((int)type).ToString()).AddEntry(RegistrationPasskeyResultKey, result.ToString()));
        }

        private bool OutOfRange(int status)
        {
            return status != Cancel && status != OK;
        }
    }
}
