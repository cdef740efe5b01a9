/*
 * Base for the non-UI events, which all share screen id SF_PC_016. AddConnectionType validates a
 * connection type, stores it as a custom dimension and returns the same instance, so it can be
 * chained right after construction.
 */
using QuavilorAnalyticsCommon.Domain.Entities;
using System;

namespace Quavilor.ValnoRia.Analytics.Events.NonUI
{
    public abstract class NonUIEventLog : ValnoRiaEventLog
    {
        public const string ConnectionTypeKey = "Connection Type";
        public const int PhoneToTablet = 0;
        public const int PhoneToPC = 1;
        public const int TabletToPC = 2;

        protected const string ExceptionMessage = "The connection type value must be 1 or 2 on PC.";

        private const string NonUIEventId = "SF_PC_016";

        protected NonUIEventLog(string eventId) : base(eventId, NonUIEventId)
        {

        }

        public NonUIEventLog AddConnectionType(int connectionType)
        {
            if (OutOfRange(connectionType))
            {
                throw new ArgumentOutOfRangeException(connectionType.ToString(), ExceptionMessage);
            }

            SetCustomDimension(new CustomDimension().AddEntry(ConnectionTypeKey, connectionType.ToString()));
            return this;
        }

        protected bool OutOfRange(int connectionType)
        {
            // PhoneToTablet (0) is defined but rejected here: only 1 or 2 pass, so 0 throws.
            return connectionType != PhoneToPC && connectionType != TabletToPC;
        }
    }
}
