// Stand-in for the analytics SDK's configuration (QuavilorAnalyticsSDK): the ids the app registers with.
namespace QuavilorAnalyticsSDK
{
    public class QuavilorAnalyticsConfig
    {
        public string TrackingId { get; private set; }

        public string ProductId { get; private set; }

        public string Version { get; private set; }

        public QuavilorAnalyticsConfig(string trackingId, string productId, string version)
        {
            TrackingId = trackingId;
            ProductId = productId;
            Version = version;
        }
    }
}
