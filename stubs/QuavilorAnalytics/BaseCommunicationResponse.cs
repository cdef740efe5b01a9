// Stand-in for the analytics SDK's response type (QuavilorAnalyticsCommon): the status and message of one SDK call.
namespace QuavilorAnalyticsCommon.Domain.Base
{
    public class BaseCommunicationResponse
    {
        public SAStatusCodes Status { get; private set; }

        public string Message { get; private set; }

        public BaseCommunicationResponse(SAStatusCodes status, string message)
        {
            Status = status;
            Message = message;
        }
    }
}
