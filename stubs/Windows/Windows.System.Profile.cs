// Stand-in for the Windows Runtime namespace Windows.System.Profile (the machine's id for the publisher).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.System.Profile
{
    public sealed class SystemIdentificationInfo
    {
        internal SystemIdentificationInfo(IBuffer id)
        {
            Id = id;
        }

        public IBuffer Id { get; }
    }

    public static class SystemIdentification
    {
        /// <summary>A stable id of this machine: a hash of its machine id (or its name where there is none).</summary>
        public static SystemIdentificationInfo GetSystemIdForPublisher()
        {
            string machine = null;
            try
            {
                if (File.Exists("/etc/machine-id")) machine = File.ReadAllText("/etc/machine-id").Trim();
            }
            catch (Exception)
            {
            }
            if (string.IsNullOrEmpty(machine)) machine = Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                var id = sha.ComputeHash(Encoding.UTF8.GetBytes("publisher:" + machine));
                return new SystemIdentificationInfo(Windows.Storage.Streams.Buffer.FromBytes(id));
            }
        }
    }
}
