/*
 * Converts between the WINBIO_IDENTITY byte layout and a managed object: a 4-byte type, then
 * either a 16-byte GUID or a 4-byte length followed by the SID. WinBio builds one from the bytes
 * Identify fills, and calls GetBytes to pass an identity to EnumEnrollments.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Quavilor.Security.Credentials.Biometrics
{
    /// <summary>
    /// WINBIO_IDENTITY: a type, then a GUID or an account SID (size and up to 68 bytes).
    /// </summary>
    public class WinBioIdentity
    {
        public const int Size = 76;
        private const int SidSizeOffset = 4;
        private const int SidDataOffset = 8;
        private const int MaxSidSize = 68;

        public WinBioIdentityType Type { get; private set; }
        public Guid TemplateGuid { get; private set; }
        public SecurityIdentifier AccountSid { get; private set; }

        public WinBioIdentity(WinBioIdentityType type, string sid)
        {
            Type = type;
            AccountSid = new SecurityIdentifier(sid);
        }

        internal WinBioIdentity(byte[] bytes)
        {
            // The first four bytes hold the type; any type other than GUID or Sid leaves both
            // TemplateGuid and AccountSid at their defaults.
            Type = (WinBioIdentityType)BitConverter.ToInt32(bytes, 0);
            if (Type == WinBioIdentityType.GUID)
            {
                byte[] guid = new byte[16];
                // The GUID starts at offset 4, in the same place the SID length would be.
                Array.Copy(bytes, SidSizeOffset, guid, 0, guid.Length);
                TemplateGuid = new Guid(guid);
            }
            else if (Type == WinBioIdentityType.Sid && BitConverter.ToInt32(bytes, SidSizeOffset) > 0)
            {
                // A positive length at offset 4 means a SID follows at offset 8;
                // SecurityIdentifier reads its own length from the SID header.
                AccountSid = new SecurityIdentifier(bytes, SidDataOffset);
            }
        }

        internal byte[] GetBytes()
        {
            byte[] bytes = new byte[Size];
            // The type goes to offset 0; a Sid identity whose AccountSid is null yields the type
            // followed only by zeros.
            BitConverter.GetBytes((int)Type).CopyTo(bytes, 0);
            if (Type == WinBioIdentityType.GUID)
            {
                TemplateGuid.ToByteArray().CopyTo(bytes, SidSizeOffset);
            }
            else if (Type == WinBioIdentityType.Sid && AccountSid != null)
            {
                // The buffer is held to at most 68 bytes, the space left after the 4-byte type and
                // the 4-byte length (4 + 4 + 68 = 76).
                byte[] sid = new byte[Math.Min(AccountSid.BinaryLength, MaxSidSize)];
                AccountSid.GetBinaryForm(sid, 0);
                // The length goes to offset 4 and the SID bytes from offset 8, the same places the
                // byte constructor reads back.
                BitConverter.GetBytes(sid.Length).CopyTo(bytes, SidSizeOffset);
                sid.CopyTo(bytes, SidDataOffset);
            }
            return bytes;
        }
    }
}
