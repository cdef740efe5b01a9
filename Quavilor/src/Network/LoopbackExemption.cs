/*
 * Reads and extends the Windows loopback exemption list, the app container SIDs that network
 * isolation allows to reach the local machine, through Firewallapi.dll. SetLoopbackExemption and
 * IsLoopbackExempted both fetch the current list with GetNetworkIsolationAppContainerConfig,
 * convert each native SID to its string form and compare it with the caller's SID. Only
 * SetLoopbackExemption writes, and only when the SID is absent. EnumNetworkIsolationApps
 * separately enumerates app containers and keeps the native buffer in _enumAppsPointer for Dispose
 * to release. The check and set methods log failures rather than throw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Quavilor.Foundation.Diagnostics;

namespace Quavilor.Network
{
    public class LoopbackExemption : IDisposable
    {
        #region Constants

        private enum NETISO_FLAG
        {
            NETISO_FLAG_FORCE_COMPUTE_BINARIES = 0x00000001,
            NETISO_FLAG_MAX = 0x00000002
        }

        #endregion Constants

        #region PInvokes

        /// <summary>
        /// Replaces the whole exemption list with the given count and SID array and returns a
        /// status code.
        /// </summary>
        [DllImport("Firewallapi.dll")]
        private static extern uint NetworkIsolationSetAppContainerConfig(
            uint pdwCntACs,
            SID_AND_ATTRIBUTES[] appContainerSids);

        /// <summary>
        /// Returns the current list as a count and a pointer to a native SID_AND_ATTRIBUTES array;
        /// a status of 0 is treated as success.
        /// </summary>
        [DllImport("Firewallapi.dll")]
        private static extern uint NetworkIsolationGetAppContainerConfig(
            out uint pdwCntACs,
            out IntPtr ppContainerSids);

        /// <summary>
        /// Fills a count and a pointer to a native INET_FIREWALL_APP_CONTAINER array, which
        /// NetworkIsolationFreeAppContainers releases.
        /// </summary>
        [DllImport("Firewallapi.dll")]
        private static extern uint NetworkIsolationEnumAppContainers(
            uint Flags,
            out uint pdwCntPublicACs,
            out IntPtr ppACs);

        [DllImport("Firewallapi.dll")]
        private static extern void NetworkIsolationFreeAppContainers(
            IntPtr pACs);

        [DllImport("kernel32.dll")]
        private static extern uint GetLastError();

        /// <summary>
        /// Produces the native SID pointer for the entry SetLoopbackExemption adds.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern Boolean ConvertStringSidToSid(
            string strSid,
            out IntPtr pSid);

        [DllImportAttribute("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pSID,
            out IntPtr ptrSid);

        /// <summary>
        /// This overload, taking a native SID pointer and returning a string, is the one both
        /// lookups call.
        /// </summary>
        [DllImportAttribute("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
            IntPtr pSid,
            out string strSid);

        #endregion PInvokes

        #region Structures
        /// <summary>
        /// Sequential layout keeps the native pointer-then-attributes order, and Marshal.SizeOf of
        /// this type is the stride for walking native arrays of it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        internal struct INET_FIREWALL_AC_BINARIES
        {
            public uint count;
            public IntPtr binaries;
        };

        internal struct INET_FIREWALL_AC_CAPABILITIES
        {
            public uint count;
            public IntPtr capabilities;
        };

        /// <summary>
        /// Field order and LPWStr marshaling must match the native structure, because the
        /// enumeration steps through the native array by Marshal.SizeOf of this type; a misplaced
        /// field would shift every later entry.
        /// </summary>
        internal struct INET_FIREWALL_APP_CONTAINER
        {
            internal IntPtr appContainerSid;
            internal IntPtr userSid;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string appContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string displayName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string description;
            internal INET_FIREWALL_AC_CAPABILITIES capabilities;
            internal INET_FIREWALL_AC_BINARIES binaries;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string workingDirectory;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string packageFullName;
        };

        public struct LOOPBACK_APP
        {
            public string strSID;
            public uint Attributes;
            public string appContainerName;
            public string appDisplayName;
        };

        #endregion Structures

        /// <summary>
        /// Start of the native buffer from the last enumeration; zero until
        /// EnumNetworkIsolationApps runs.
        /// </summary>
        IntPtr _enumAppsPointer = IntPtr.Zero;

        #region Public Interfaces

        public void Dispose()
        {
            NetworkIsolationFreeAppContainers(_enumAppsPointer);
        }

        /// <summary>
        /// The lock spans the whole read-compare-write, so two calls on the same instance cannot
        /// both read the old list and each write back a list missing the other's SID; calls on
        /// different instances are not serialized by it.
        /// </summary>
        public void SetLoopbackExemption(string sid)
        {
            // It has problem for multiple handling, need to handle it with locking.
            lock (this)
            {
                try
                {
                    LogManager.Instance.Write("In");

                    bool bLoopbackExempted = false;
                    List<SID_AND_ATTRIBUTES> listLoopbackSID = GetNetworkIsolationAppContainerConfig();

                    if (!String.IsNullOrEmpty(sid) && listLoopbackSID != null)
                    {
                        foreach (SID_AND_ATTRIBUTES sidInfo in listLoopbackSID)
                        {
                            string strSid = string.Empty;
                            // Each native SID is turned into its string form and compared
                            // ordinally and case-sensitively with the caller's string.
                            ConvertSidToStringSid(sidInfo.Sid, out strSid);

                            if (sid.Equals(strSid))
                            {
                                bLoopbackExempted = true;
                                break;
                            }
                        }

                        LogManager.Instance.Write("isLoopbackExempted = " + bLoopbackExempted.ToString());
                        if (bLoopbackExempted == false)
                        {
                            // The set call replaces the whole list, so every existing SID is
                            // copied after the new one; with three existing entries the array has
                            // four, the new SID at index 0 and the old ones at 1 to 3, all with
                            // Attributes 0.
                            SID_AND_ATTRIBUTES[] newArray = new SID_AND_ATTRIBUTES[listLoopbackSID.Count + 1];
                            newArray[0].Attributes = 0;
                            ConvertStringSidToSid(sid, out newArray[0].Sid);

                            for (int i = 0; i < listLoopbackSID.Count; i++)
                            {
                                newArray[i + 1].Attributes = 0;
                                // Existing entries reuse the native SID pointers returned by the
                                // read, so that memory must still be valid when the set call runs.
                                newArray[i + 1].Sid = listLoopbackSID[i].Sid;
                            }

                            // The status is only logged, not returned, so the caller gets no
                            // signal of failure.
                            uint result = NetworkIsolationSetAppContainerConfig((uint)newArray.Length, newArray);
                            LogManager.Instance.Write("Set loopback exemption result = " + result.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    LogManager.Instance.WriteException(e);
                }
            }
        }

        /// <summary>
        /// Same read and comparison as SetLoopbackExemption without writing; an empty sid, a failed
        /// read or an exception gives false.
        /// </summary>
        public bool IsLoopbackExempted(string sid)
        {
            bool isLoopbackExempted = false;

            try
            {
                LogManager.Instance.Write("In");
                List<SID_AND_ATTRIBUTES> listLoopbackSID = GetNetworkIsolationAppContainerConfig();

                if (!String.IsNullOrEmpty(sid) && listLoopbackSID != null)
                {
                    foreach (SID_AND_ATTRIBUTES sidInfo in listLoopbackSID)
                    {
                        string strSid = string.Empty;
                        ConvertSidToStringSid(sidInfo.Sid, out strSid);

                        if (sid.Equals(strSid))
                        {
                            isLoopbackExempted = true;
                            break;
                        }
                    }

                    LogManager.Instance.Write("isLoopbackExempted = " + isLoopbackExempted.ToString());
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
            }

            return isLoopbackExempted;
        }
        #endregion Public Interfaces

        #region Other Methods

        /// <summary>
        /// Enumerates with NETISO_ENUM_PUBLIC_OR_PRIVATE_APPCONTAINERS first and, if that fails or
        /// reports zero containers, with NETISO_FLAG_FORCE_COMPUTE_BINARIES, then copies each
        /// native entry into a managed struct.
        /// </summary>
        private List<INET_FIREWALL_APP_CONTAINER> EnumNetworkIsolationApps()
        {
            List<INET_FIREWALL_APP_CONTAINER> listContainer = new List<INET_FIREWALL_APP_CONTAINER>();

            IntPtr ptrPublicAppContainers = IntPtr.Zero;
            uint appCount = 0;
            uint result = 0;
            int iStructSize = 0;

            try
            {
                // Pin num to prevent GC collection.
                GCHandle pinnedappCount = GCHandle.Alloc(appCount, GCHandleType.Pinned);
                GCHandle pinnedMemory = GCHandle.Alloc(ptrPublicAppContainers, GCHandleType.Pinned);

                const int NETISO_FLAG_FORCE_COMPUTE_BINARIES = 1;
                const int NETISO_ENUM_PUBLIC_OR_PRIVATE_APPCONTAINERS = 2;

                result = NetworkIsolationEnumAppContainers(NETISO_ENUM_PUBLIC_OR_PRIVATE_APPCONTAINERS, out appCount, out ptrPublicAppContainers);
                LogManager.Instance.Write("Installed app count1 = " + appCount.ToString() + ", result = " + result.ToString());

                if ((result != 0) || (appCount == 0))
                {
                    result = NetworkIsolationEnumAppContainers(NETISO_FLAG_FORCE_COMPUTE_BINARIES, out appCount, out ptrPublicAppContainers);
                    LogManager.Instance.Write("Installed app count2 = " + appCount.ToString() + ", result = " + result.ToString());
                }

                // Saved before the loop advances ptrPublicAppContainers, so Dispose frees the
                // buffer start rather than a pointer past the last entry.
                _enumAppsPointer = ptrPublicAppContainers;
                iStructSize = Marshal.SizeOf(typeof(INET_FIREWALL_APP_CONTAINER));

                // Each step moves by one marshaled struct size S; with 3 containers, entries are
                // read at offsets 0, S and 2S.
                for (int i = 0; i < Convert.ToInt32(appCount); i++)
                {
                    INET_FIREWALL_APP_CONTAINER appContainer = (INET_FIREWALL_APP_CONTAINER)Marshal.PtrToStructure(ptrPublicAppContainers, typeof(INET_FIREWALL_APP_CONTAINER));
                    listContainer.Add(appContainer);
                    ptrPublicAppContainers = ptrPublicAppContainers + iStructSize;
                }

                if (pinnedappCount.IsAllocated)
                {
                    pinnedappCount.Free();
                }

                if (pinnedMemory.IsAllocated)
                {
                    pinnedMemory.Free();
                }

            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
            }

            return listContainer;
        }

        /// <summary>
        /// Returns copies whose Sid fields still point into native memory from the read; an empty
        /// list means a successful read with zero entries.
        /// </summary>
        private List<SID_AND_ATTRIBUTES> GetNetworkIsolationAppContainerConfig()
        {
            List<SID_AND_ATTRIBUTES> listLoopbackSID = new List<SID_AND_ATTRIBUTES>();

            IntPtr ptrLoopbackData = IntPtr.Zero;
            uint appCount = 0;

            try
            {
                // Pin num to prevent GC collection.
                GCHandle pinnedappCount = GCHandle.Alloc(appCount, GCHandleType.Pinned);
                GCHandle pinnedMemory = GCHandle.Alloc(ptrLoopbackData, GCHandleType.Pinned);

                uint result = NetworkIsolationGetAppContainerConfig(out appCount, out ptrLoopbackData);
                int iStructSize = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));
                LogManager.Instance.Write("size = " + appCount.ToString() + ", result = " + result.ToString());

                // A nonzero result yields null, so callers can tell a failed read from an empty
                // list and write nothing.
                if (result == 0)
                {
                    for (int i = 0; i < Convert.ToInt32(appCount); i++)
                    {
                        SID_AND_ATTRIBUTES appContainer = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(ptrLoopbackData, typeof(SID_AND_ATTRIBUTES));
                        listLoopbackSID.Add(appContainer);
                        ptrLoopbackData = ptrLoopbackData + iStructSize;
                    }
                }
                else
                {
                    listLoopbackSID = null;
                }

                if (pinnedappCount.IsAllocated)
                {
                    pinnedappCount.Free();
                }

                if (pinnedMemory.IsAllocated)
                {
                    pinnedMemory.Free();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
                // An exception is treated like a failed read, so callers skip writing rather than
                // act on a partial list.
                listLoopbackSID = null;
            }

            return listLoopbackSID;
        }

        #endregion Other Methods
    }
}
