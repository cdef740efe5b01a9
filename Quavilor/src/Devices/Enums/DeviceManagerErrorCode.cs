namespace Quavilor.Devices.Enums
{
    /// <summary>
    /// Codes are explicit and have gaps, such as 2, 4 to 8 and 0x0B. Casting an unlisted integer
    /// gives an unnamed value, not an error.
    /// </summary>
    public enum DeviceManagerErrorCode
    {
        /// <summary>
        /// Both sentinels are negative, so they never collide with a code; every other member is
        /// zero or above.
        /// </summary>
        NoValue = -2,
        None = -1, //The only reason for having a None value is that in case you find your device faulty somehow (even if the device doesn't have any problem at all), you can easily put None into the registry in order to clear error code for your device. Using '0' instead of None may cause the error code CM_PROB_NORMAL_CONFLICT in the device property.
        /// <summary>
        /// OK is 0, the default of an unset field, so an uninitialized value reads as no problem.
        /// </summary>
        OK = 0x00000000, // No problems.
        NotConfigured = 0x00000001, // Device not configured.
        Corrupted = 0x00000003, //Windows 2000/XP: Windows cannot load the driver for this device because the software implementing an upper- or lower-filter driver for this device is corrupted.
        InvalidDeviceIds = 0x00000009,
        NeedUpgradeDriver = 0x0000000A, // Windows 98/Me: Windows cannot load the driver for this device.Contact your device manufacturer for assistance.
        NoFreeResources = 0x0000000C, // Windows 98/Me only: Not enough free resources are available to start this device.
        NeedRestart = 0x0000000E, // Windows 98/Me only: You must restart your machine to start this device.
        ConfiguredPartly = 0x00000010, // Windows 98/Me only: Some drivers for this device are not installed.Updated drivers are needed to start this device.
        NeedReinstallDriver = 0x00000012, // Windows 2000/XP: The drivers for this device are not installed.Reinstall the software for this device. 
        DamagedConfiguration = 0x00000013, // Windows 98/Me only: The configuration data for this device is corrupt.Reinstall the device.  
        RemovingDevice = 0x00000015, // The device is in the middle of removal.
        DisabledByUser = 0x00000016, // Windows 98/Me only: The device is disabled.
        IncorrectlyInstalled = 0x00000018, // Windows 2000/XP: Reinstall the drivers for this device.
        DriverNotInstalled = 0x0000001C,
        DisabledByFirmware = 0x0000001D,
        DriverLoadFailed = 0x0000001F, // The drivers for this device are not working properly.  
        DisabledByRegistry = 0x00000020, // The device is disabled because its registry service is set to start never.
        DetermineResourcesFailed = 0x00000021, // The LogConfig operation for the device failed.
        DetermineSettingsFailed = 0x00000022,
        NotIncludeEnoughInformation = 0x00000023,
        RequestingPCIInterrupt = 0x00000024, // The device does not have valid hardware, is not properly configured, or the device is requesting an interrupt during boot.
        InitializeFailed = 0x00000025,
        DriverLoadFailedByPreviousInstance = 0x00000026,
        DriverLoadFailedByCorrupted = 0x00000027,
        InvalidRegistryValue = 0x00000028,
        FindFailed = 0x00000029,
        DeviceDuplicated = 0x0000002A,
        ProblemsReported = 0x0000002B,
        ShutDown = 0x0000002C,
        NotConnected = 0x0000002D,
        System = 0x0000002E,
        UsedSafeRemoval = 0x0000002F,
        SoftwareBlocked = 0x00000030,
        TooLargeSystemHive = 0x00000031,
        CannotApplyAllProperties = 0x00000032,
        WaitingOnAnotherDevice = 0x00000033,
        DigitalSignatureVefifyFailed = 0x00000034,
        ReservedByKernelDebugger = 0x00000035,
        /// <summary>
        /// This is the highest named code, 0x36 (54); any larger value maps to no name.
        /// </summary>
        UndergoingReset = 0x00000036
    }
}
