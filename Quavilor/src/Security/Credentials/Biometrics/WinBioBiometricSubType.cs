/*
 * Maps Windows Biometric Framework constants onto .NET enums with explicit byte, uint or int
 * values, so each member carries a fixed numeric code. Some enums are bit flags combined through
 * masks, while others are plain codes compared by equality.
 */
using System;

namespace Quavilor.Security.Credentials.Biometrics
{
    /// <summary>
    /// Byte-sized position code: 0x01-0x05 are right-hand fingers from thumb to little finger,
    /// 0x06-0x0A are the same fingers on the left hand, 0x0D-0x0F are multi-finger captures, and
    /// 0x0B and 0x0C are not defined.
    /// </summary>
    public enum WinBioBiometricSubType : byte
    {
                Unknown = 0x00,
                RhThumb = 0x01,
                RhIndexFinger = 0x02,
                RhMiddleFinger = 0x03,
                RhRingFinger = 0x04,
                RhLittleFinger = 0x05,
                LhThumb = 0x06,
                LhIndexFinger = 0x07,
                LhMiddleFinger = 0x08,
                LhRingFinger = 0x09,
                LhLittleFinger = 0x0A,
                RhFourFingers = 0x0D,
                LhFourFingers = 0x0E,
                TwoThumbs = 0x0F,
                /// <summary>
                /// The highest byte value, kept apart from the finger codes as the match-any
                /// position.
                /// </summary>
                Any = 0xFF
            }
        
        /// <summary>
        /// Backed by uint because Password (0x80000000) and Any (0xC0FFFFFF) do not fit in a signed
        /// int.
        /// </summary>
        public enum WinBioBiometricType : uint
        {
            /// <summary>
            /// The low 24 bits hold the standard single-bit types from Multiple through FootPrint,
            /// so masking a value with it drops Other and Password.
            /// </summary>
            StandardTypeMask = 0x00FFFFFF,
            NoTypeAvailable = 0x00000000,
            Multiple = 0x00000001,
            Facial = 0x00000002,
            Voice = 0x00000004,
            Fingerprint = 0x00000008,
            Iris = 0x00000010,
            Retina = 0x00000020,
            HandGeometry = 0x00000040,
            SignatureDynamics = 0x00000080,
            KeystrokeDynamics = 0x00000100,
            LipMovement = 0x00000200,
            ThermalFaceImage = 0x00000400,
            ThermalHandImage = 0x00000800,
            Gait = 0x00001000,
            Scent = 0x00002000,
            Dna = 0x00004000,
            EarShape = 0x00008000,
            FingerGeometry = 0x00010000,
            PalmPrint = 0x00020000,
            Vein_Pattern = 0x00040000,
            FootPrint = 0x00080000,
            Other = 0x40000000,
            Password = 0x80000000,
            /// <summary>
            /// Union of every defined group: 0x00FFFFFF | 0x40000000 | 0x80000000 = 0xC0FFFFFF.
            /// </summary>
            Any = 0xC0FFFFFF
        }
        
        /// <summary>
        /// Bits 0x01-0x04 describe protection and bits 0x20-0x80 describe processing level, so both
        /// kinds combine in one value, e.g. Signed | Processed = 0x84.
        /// </summary>
        [Flags]
        public enum WinBioBirDataFlags
        {
            Integrity = 0x01,
            Privacy = 0x02,
            Signed = 0x04,
            Raw = 0x20,
            Intermediate = 0x40,
            Processed = 0x80
        }
        
        // Sample BIR Purpose
        public enum WinBioBirPurpose
        {
            NoPurposeAvailable = 0x00,
            Verify = 0x01,
            Identify = 0x02,
            Enroll = 0x04,
            EnrollForVerification = 0x08,
            EnrollForIdentification = 0x10,
            Audit = 0x80
        }
        
        // Sensor Capabilities
        [Flags]
        public enum WinBioCapabilities
        {
            /// <summary>
            /// Each capability is one bit, so a device reporting Sensor and Matching carries 0x03.
            /// </summary>
            Sensor = 0x01,
            Matching = 0x02,
            Database = 0x04,
            Processing = 0x08,
            Encryption = 0x10,
            Navigation = 0x20,
            Indicator = 0x40
        }
        
        // Database ID
        public enum WinBioDatabaseId
        {
            Default = 0x01,
            Bootstrap = 0x02,
            OnChip = 0x03
        }
        
        // Values used to derive aspects of database functionality
        [Flags]
        public enum WinBioDatabaseValues : uint
        {
            /// <summary>
            /// The low 16 bits carry a numeric type code and the high 16 bits carry flags; for
            /// 0x00010001, masking with TypeMask gives TypeFile and masking with FlagMask gives
            /// FlagRemovable.
            /// </summary>
            TypeMask = 0x0000FFFF,
            TypeFile = 0x00000001,
            TypeDbms = 0x00000002,
            /// <summary>
            /// TypeOnChip (3) shares bits with TypeFile and TypeDbms, so type codes are compared
            /// for equality after masking rather than tested bit by bit.
            /// </summary>
            TypeOnChip = 0x00000003,
            TypeSmartcard = 0x00000004,
            FlagRemovable = 0x00010000,
            FlagRemote = 0x00020000,
            FlagMask = 0xFFFF0000
        }
        
        // Identity type
        public enum WinBioIdentityType
        {
            Null = 0,
            Wildcard = 1,
            GUID = 2,
            Sid = 3
        }
        
        // Biometric device pool type
        public enum WinBioPoolType
        {
            Unknown = 0,
            System = 1,
            Private = 2,
            Unassigned = 3
        }
        
        // Possible reject detail values
        public enum WinBioRejectDetail
        {
            None = 0,
            FpTooHigh = 1,
            FpTooLow = 2,
            FpTooLeft = 3,
            FpTooRight = 4,
            FpTooFast = 5,
            FpTooSlow = 6,
            FpPoorQuality = 7,
            FpTooSkewed = 8,
            FpTooShort = 9,
            FpMergeFailure = 10
        }
        
        // Sensor Mode Values
        public enum WinBioSensorMode
        {
            Unknown = 0,
            Basic = 1,
            Advanced = 2,
            Navigation = 3,
            Sleep = 4
        }
        
        // Sensor SubType
        public enum WinBioSensorSubType
        {
            Unknown = 0,
            FpSwipe = 1,
            FpTouch = 2
        }
        
        // Session Mode
        [Flags]
        public enum WinBioSessionFlags
        {
            /// <summary>
            /// Default sets no bits; Basic and Advanced sit in the high 16 bits while Raw and
            /// Maintenance sit in the low bits, e.g. Advanced | Raw = 0x00020001.
            /// </summary>
            Default = 0,
            Basic = 0x00010000,
            Advanced = 0x00020000,
            Raw = 0x01,
            Maintenance = 0x02
        }
        
        public enum WinBioSettingSourceType
        {
            Invalid = 0,
            Default = 1,
            Policy = 2,
            Local = 3
        }
}
