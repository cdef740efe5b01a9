/// Reference
/// MultipleAppComponents C# version
/// https://github.com/Microsoft/Windows-universal-samples/tree/master/Samples/MultipleAppComponents/cs

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace Quavilor.ApplicationModel.AppService
{
    public sealed partial class DataCommunication
    {
        /// <summary>
        /// These keys name the request and response entries in the shared application data. Both
        /// apps must use the same strings.
        /// </summary>
        private const string RequestMessageKey = "RequestMessage";
        private const string ResponseMessageKey = "ResponseMessage";

        private ApplicationData _applicationData;

        /// <summary>
        /// Gets the current channel.
        /// </summary>
        public static DataCommunication CurrentChannel { get; private set; }

        /// <summary>
        /// Prepares this communication class.
        /// </summary>
        /// <param name="applicationData">The application data.</param>
        /// <returns></returns>
        public static DataCommunication CreateChannel(ApplicationData applicationData)
        {
            // Each call replaces the static CurrentChannel and subscribes the new instance to
            // DataChanged. A channel that was replaced still receives the event.
            DataCommunication.CurrentChannel = new DataCommunication(applicationData);
            return DataCommunication.CurrentChannel;
        }

        /// <summary>
        /// List of class instances.
        /// </summary>
        private List<object> _instances = new List<object>();

        /// <summary>
        /// Event that wait to return value.
        /// </summary>
        private AutoResetEvent _returnEvent = new AutoResetEvent(false);

        /// <summary>
        /// Initializes a new instance of the <see cref="DataCommunication"/> class.
        /// </summary>
        private DataCommunication()
        {
            ;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataCommunication"/> class.
        /// </summary>
        private DataCommunication(ApplicationData applicationData)
        {
            // These fields already have initializers, so both lines create fresh objects again.
            // This has the same effect as the initializers.
            _instances = new List<object>();
            _returnEvent = new AutoResetEvent(false);

            _applicationData = applicationData;
            // The applicationData argument must not be null, or subscribing to DataChanged throws
            // here.
            _applicationData.DataChanged += ApplicationData_DataChanged;
        }

        /// <summary>
        /// Adds the callback instance.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public void AddCallbackInstance(object instance)
        {
            _instances.Add(instance);
        }
    }
}
