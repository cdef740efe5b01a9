/*
 * Exchanges method calls through the LocalSettings of an ApplicationData instance. On DataChanged,
 * a request stored under one key is removed and dispatched by MessageContainer to the registered
 * callback instances. The result is then written under a response key and signalled with
 * SignalDataChanged. A DataChanged that finds a response instead sets an AutoResetEvent for a
 * waiting thread. CreateChannel replaces the static CurrentChannel each time it is called.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;
using Windows.Storage;

namespace Quavilor.ApplicationModel.AppService
{
    /// <summary>
    /// LocalSettings 을 사용하여 Data 를 주고 받음
    /// </summary>
    public sealed partial class DataCommunication
    {
        public static DataCommunication CurrentChannel { get; private set; }

        public static DataCommunication CreateChannel(ApplicationData applicationData)
        {
            CurrentChannel = new DataCommunication(applicationData);
            return CurrentChannel;
        }

        private List<object> _instances = new List<object>();

        private const string RequestMessageKey = "RequestMessage";
        private const string ResponseMessageKey = "ResponseMessage";
        /// <summary>
        /// An AutoResetEvent releases one waiter per Set and then resets itself.
        /// </summary>
        private AutoResetEvent _returnEvent = new AutoResetEvent(false);

        private ApplicationData _applicationData;

        private DataCommunication() { }

        private DataCommunication(ApplicationData applicationData)
        {
            _instances = new List<object>();
            _returnEvent = new AutoResetEvent(false);

            _applicationData = applicationData;
            _applicationData.DataChanged += ApplicationData_DataChanged;
        }

        public void AddCallbackInstance(object instance)
        {
            _instances.Add(instance);
        }

        /// <summary>
        /// A request stored under RequestMessageKey is taken, run on the callback instances, and
        /// answered under ResponseMessageKey; a stored response releases the waiter.
        /// </summary>
        private void ApplicationData_DataChanged(ApplicationData sender, object args)
        {
            try
            {
                var values = sender.LocalSettings.Values;
                object request;
                if (values.TryGetValue(RequestMessageKey, out request) && request is ApplicationDataCompositeValue)
                {
                    // The request is removed before the response is written, so the DataChanged
                    // raised by SignalDataChanged takes the response branch instead of running the
                    // request again.
                    values.Remove(RequestMessageKey);
                    var messageContainer = new MessageContainer((ApplicationDataCompositeValue)request, _instances);
                    values[ResponseMessageKey] = messageContainer.InvokeMethodReturnCompositeValue();
                    sender.SignalDataChanged();
                }
                else if (values.ContainsKey(ResponseMessageKey))
                {
                    // The response value stays stored under its key; only the waiter is released.
                    _returnEvent.Set();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Write("Exception : " + ex);
            }
        }

    }
}
