namespace Quavilor.ValnoRia.Notification.Data
{
    /// <summary>
    /// Kind of one MMS part, stored as int in MMSData.Type: 0 image, 1 video, 2 audio, 3 vcard, then
    /// vcalendar, inline text and any other content type.
    /// </summary>
    public enum MMSType
    {
        Image,
        Video,
        Audio,
        VCard,
        VCalendar,
        Text,
        Application
    }
}
