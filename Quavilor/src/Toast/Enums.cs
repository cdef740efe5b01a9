namespace Quavilor.Toast
{
    public enum ActivationTypeOption
    {
        /// <summary>
        /// Values are implicit (0 to 3), so reordering members changes the number each name stands
        /// for.
        /// </summary>
        Foreground,
        Background,
        Protocol,
        System,
        /// <summary>
        /// Activates the app in the foreground, as Foreground does.
        /// </summary>
        Activate
    }

    public enum DurationOption
    {
        /// <summary>
        /// Short is 0, the value an unset field takes.
        /// </summary>
        Short,
        Long,
        /// <summary>
        /// The system's default duration, which is short.
        /// </summary>
        ShortDuration
    }

    public enum ScenarioOption
    {
        Default, //Toast appears in the Action Center (if possible).
        Alarm, //use this scenario to display a notification with sound on top of the lock screen.
        Reminder, //Toast persists on screen until the user dismisses it or interacts with it.
        IncomingCall //use this scenario to display a notification with call controls, such as decline or accept, on top of the lock screen.
    }
}
