/*
 * Common root for the app's events: it forwards the event and screen ids to EventLog and then also
 * sets the event id.
 */
using QuavilorAnalyticsCommon.Domain.Entities;

namespace Quavilor.ValnoRia.Analytics.Events
{
    public abstract class ValnoRiaEventLog : EventLog
    {
        protected const string ScreenIdPrefix = "SF_PC_";

        protected ValnoRiaEventLog(string eventId, string screenId) : base(eventId, screenId)
        {
            SetEventId(eventId);
        }
    }
}
