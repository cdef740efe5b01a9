/*
 * Sub-tag byte values in one contiguous run from 0x75 to 0x7d; a request and its response take
 * neighbouring values, such as 0x78 and 0x79.
 */
namespace Quavilor.ValnoRia.Authentication.Protocol
{
    public enum SubTagType
    {
        RegistrationRequest = 0x75,// 'u'
        RegistrationResponse = 0x76,// 'v'
        PinConfirmResponse = 0x77,// 'w'
        AuthenticationRequest = 0x78,// 'x'
        AuthenticationResponse = 0x79,// 'y'
        UnlockStatesRequest = 0x7a,// 'z'
        LoopConnectionAcceptanceRequest = 0x7b,// '{'
        UnlockOptionRequest = 0x7c,// '|'
        UnlockOptionResponse = 0x7d// '}'
    }
}
