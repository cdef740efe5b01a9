/*
 * Names each command kind in the notification flow, one member per command; every member after
 * None is prefixed Recv except RemoveNotification.
 */
namespace Quavilor.ValnoRia.Notification.Commands
{
    /// <summary>
    /// None is 0. The values come from the order, so add new commands only at the end.
    /// </summary>
    public enum FlowCommandType
    {
        None,
        RecvHandshakeCommand,
        RecvHotspotControlCommand,
        RecvHotspotInfoCommand,
        RecvAlarmCommand,
        RecvCallCommand,
        RecvDeviceNotificationEventCommand,
        /// <summary>
        /// RemoveNotification is 7, a separate value from RecvRemoveNotificationCommand, which is
        /// 12.
        /// </summary>
        RemoveNotification,
        RecvReplyCommand,
        RecvReplyFailedCommand,
        RecvTransferTestWiFiControlCommand,
        RecvTransferPhoneToPCTestCommand,
        RecvRemoveNotificationCommand,
        RecvSessionExpiredCommand,
        RecvDeleteEnrollmentCommand,
        RecvWidiStartMemberCommand,
        RecvWidiStartOwnerCommand,
        RecvWidiStopMemberCommand,
        RecvWidiStopOwnerCommand,
        RecvWidiStatusChangedCommand,
        RecvMirroringControlCommand,
        RecvAuthConfigInfoCommand,
        RecvDynamicLockCommand,
        RecvShareStartCommand,
        RecvShareStopCommand,
        RecvSocketServerOpenedCommand,
        RecvSocketTransferStartCommand,
        RecvSocketTransferCompletedCommand,
        RecvHdmiInfoCommand,
        RecvClipdataSyncCommand,
        RecvDragStartCommand,
        RecvSMPInfoCommand,
        RecvRegisterNotificationAlarmCommand,
        /// <summary>
        /// This last member is 33, so a new command added below it would get 34.
        /// </summary>
        RecvSocketServerConnectionFailedCommand,
    }
}
