// Stand-in for the analytics SDK's status codes (QuavilorAnalyticsCommon); the stand-in sends nothing, so it only succeeds.
namespace QuavilorAnalyticsCommon.Domain.Base
{
    public enum SAStatusCodes
    {
        SA_SUCCESS = 0,
    }
}
