/*
 * Lists biometric and confirmation modes as a DataContract enum, with explicit values 0 to 4 that
 * stay fixed if members move.
 */
using System.Runtime.Serialization;

namespace Quavilor.ValnoRia.Authentication.Identity
{
    [DataContract]
    public enum QuavilorPassType
    {
        [EnumMember]
        FingerPrintIris = 0,
        [EnumMember]
        FingerPrint = 1,
        [EnumMember]
        Iris = 2,
        [EnumMember]
        LegacyFingerprint = 3,
        [EnumMember]
        Confirm = 4
    }
}
