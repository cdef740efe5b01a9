namespace Quavilor.ValnoRia.Notification.Managers
{
    public enum ShareStatus
    {
        /// <summary>
        /// Values are explicit; keep them fixed if they are stored or sent as integers.
        /// </summary>
        None = 0,
        Connecting = 1,
        Ready = 2,
        Sharing = 3,
        Completed = 4,
        Failed = 5,
        Closed = 6,
        // names ChildService reads for a share in progress: ready, then sharing either way
        ReadyToSend = Ready,
        Sending = Sharing,
        Receiving = Sharing,
    }

    /// <summary>
    /// Stages run in numeric order, so a higher value means a later stage was reached.
    /// </summary>
    public enum WiFiDirectTotalConnectionStatus
    {
        WiFiDirectConnecting = 0,
        WiFiDirectConnected = 1,
        FileTransferSocketConnecting = 2,
        FileTransferSocketConnected = 3,
        MirroringSocketConnecting = 4,
        MirroringSocketConnected = 5,
    }
}
