namespace Quavilor.ValnoRia.Notification.Managers
{
    using Quavilor.Foundation.Diagnostics;
    using Quavilor.ValnoRia.Analytics;
    using Quavilor.ValnoRia.Analytics.Events.NonUI;
    using Quavilor.ValnoRia.Authentication.Identity;
    using Quavilor.ValnoRia.Notification.Configuration;
    using Quavilor.ValnoRia.Notification.Connection;
    using Quavilor.ValnoRia.Notification.Data;
    using Quavilor.ValnoRia.Notification.DataContracts;
    using Quavilor.ValnoRia.Notification.Messages;
    using Quavilor.ValnoRia.Notification.Toast;
    using Quavilor.Toast;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Windows.ApplicationModel.Resources;
    using Windows.Data.Xml.Dom;
    using Windows.Foundation;
    using Windows.Foundation.Collections;
    using Windows.Storage;
    using Windows.UI.Notifications;

    public partial class AppServiceManager
    {

        public static async Task RunClipboardService(Boolean isOn)
        {
            LogManager.Instance.Write("");

            var inOn = isOn ? "On" : "Off";
            // Builds "sec-uap-valnoria:Clipboard?Status=On" or "...Status=Off". The launch
            // result is not checked.
            var result = await global::Windows.System.Launcher.LaunchUriAsync(new Uri("sec-uap-valnoria:Clipboard?Status=" + inOn));
        }
    }
}
