/*
 * Reads and updates the Windows network isolation loopback exemption list through Firewallapi.dll.
 * SetLoopbackExemption and IsLoopbackExempted both fetch the current exempt list as native SID
 * pointers, convert each one to its string form and compare it with the caller's SID string.
 * SetLoopbackExemption then writes back a new list with the caller's SID first, followed by the
 * existing entries. EnumNetworkIsolationApps reads the installed app containers into managed
 * structs and keeps the native array in _enumAppsPointer, which Dispose passes to
 * NetworkIsolationFreeAppContainers. Failures are logged through LogManager rather than thrown.
 */
using Quavilor.Foundation.Diagnostics;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Quavilor.Network
{
    public class LoopbackExemption : IDisposable
    {
        /// <summary>
        /// A count and pointer pair as laid out inside INET_FIREWALL_APP_CONTAINER; nothing here
        /// follows the pointer.
        /// </summary>
        internal struct INET_FIREWALL_AC_BINARIES
        {
            public uint count;
            public IntPtr binaries;
        }

        internal struct INET_FIREWALL_AC_CAPABILITIES
        {
            public uint count;
            public IntPtr capabilities;
        }

        /// <summary>
        /// Mirrors the native app container record field by field; PtrToStructure relies on this
        /// order and these sizes to step through the array from NetworkIsolationEnumAppContainers,
        /// and the LPWStr fields are copied into managed strings.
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
        }

        public struct LOOPBACK_APP
        {
            public string strSID;
            public uint Attributes;
            public string appContainerName;
            public string appDisplayName;
        }

        /// <summary>
        /// Passed as the Flags argument of NetworkIsolationEnumAppContainers;
        /// EnumNetworkIsolationApps tries NETISO_FLAG_MAX first and falls back to
        /// FORCE_COMPUTE_BINARIES.
        /// </summary>
        private enum NETISO_FLAG : int
        {
            NETISO_FLAG_FORCE_COMPUTE_BINARIES = 0x00000001,
            NETISO_FLAG_MAX = 0x00000002,
        }

        /// <summary>
        /// Its marshalled size is the step used to walk the native SID array, and an array of it is
        /// passed directly to NetworkIsolationSetAppContainerConfig.
        /// </summary>
        internal struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        /// <summary>
        /// Receives the count and the array of SIDs to exempt; SetLoopbackExemption passes the
        /// existing entries along with the new one.
        /// </summary>
        [DllImport("Firewallapi.dll")]
        private static extern uint NetworkIsolationSetAppContainerConfig(
        uint pdwCntACs,
        SID_AND_ATTRIBUTES[] appContainerSids);

        /// <summary>
        /// Returns the count and a native array of the currently exempted SIDs; a return value of 0
        /// means success.
        /// </summary>
        [DllImport("Firewallapi.dll")]
        private static extern uint NetworkIsolationGetAppContainerConfig(
        out uint pdwCntACs,
        out IntPtr ppContainerSids);

        [DllImport("Firewallapi.dll")]
        private static extern uint NetworkIsolationEnumAppContainers(
        uint Flags,
        out uint pdwCntPublicACs,
        out IntPtr ppACs);

        [DllImport("Firewallapi.dll")]
        private static extern void NetworkIsolationFreeAppContainers(IntPtr pACs);

        [DllImport("kernel32.dll")]
        private static extern uint GetLastError();

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool ConvertStringSidToSid(
            string strSid,
            out IntPtr pSid);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
    [MarshalAs(UnmanagedType.LPArray)] Byte[] pSID, out IntPtr ptrSid);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
    IntPtr pSid, out string strSid);

        /// <summary>
        /// Set only by EnumNetworkIsolationApps, to the base of the array it enumerated; Dispose
        /// hands it to NetworkIsolationFreeAppContainers, and it stays IntPtr.Zero if no
        /// enumeration has run.
        /// </summary>
        private IntPtr _enumAppsPointer = IntPtr.Zero;

        public LoopbackExemption() { }

        //리소스 해제를 위해, IDispose 를 구현합니다.
        public void Dispose()
        {
            //리소스 해제 작업을 하는코드 블록 구현

            //_enumAppsPointer is not a malloc'ed element BUT is the container for a result of NetworkIsolationEnumAppContainers.
            //This object and the elements in it must be freed by calling the NetworkIsolationFreeAppContainers function
            NetworkIsolationFreeAppContainers(_enumAppsPointer);
        }

        public void SetLoopbackExemption(string sid)
        {
            // Locks on the instance so that two callers on it cannot each read the list and write
            // back competing versions.
            lock (this)
            {
                try
                {
                    LogManager.Instance.Write("In");

                    bool isLoopbackExempted = false;

                    // Fetched before the sid check, so the config size and result are logged even
                    // for an empty sid.
                    List<SID_AND_ATTRIBUTES> sidAndAttributes = GetNetworkIsolationAppContainerConfig();
                    if (!String.IsNullOrEmpty(sid))
                    {
                        foreach (SID_AND_ATTRIBUTES attribute in sidAndAttributes)
                        {
                            string strSid = String.Empty;
                            // The string form is compared with sid by exact, case-sensitive
                            // equality, so the caller must pass the SID in the same canonical
                            // string form.
                            ConvertSidToStringSid(attribute.Sid, out strSid);
                            if (sid == strSid)
                            {
                                isLoopbackExempted = true;
                                break;
                            }
                        }

                        LogManager.Instance.Write("isLoopbackExempted = " + isLoopbackExempted.ToString());
                        // Nothing is written when the SID is already present, so repeated calls do
                        // not add duplicates.
                        if (isLoopbackExempted == false)
                        {
                            // One slot larger than the current list: the new SID goes at index 0
                            // and the existing entries shift to 1..n; e.g. 3 existing SIDs give a
                            // 4-element array.
                            SID_AND_ATTRIBUTES[] sida = new SID_AND_ATTRIBUTES[sidAndAttributes.Count + 1];

                            sida[0].Attributes = 0;
                            // Converts the caller's string into a native SID pointer for slot 0.
                            ConvertStringSidToSid(sid, out sida[0].Sid);

                            for (int i = 0; i < sidAndAttributes.Count; i++)
                            {
                                // Attributes are set to 0 for every entry, and the existing Sid
                                // pointers are reused from the config read above.
                                sida[i + 1].Attributes = 0;
                                sida[i + 1].Sid = sidAndAttributes[i].Sid;
                            }

                            //First call NetworkIsolationSetAppContainerConfig to set the sid (s) that are being exempted
                            uint result = NetworkIsolationSetAppContainerConfig((UInt32)sida.Length, sida);

                            // The return code is only logged; 0 means success, and any other value
                            // is not raised as an exception.
                            LogManager.Instance.Write("Set loopback exemption result = " + result.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Instance.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// Returns true only when the current exempt list holds a SID whose string form equals sid;
        /// a null or empty sid, a failed config read or an exception all give false.
        /// </summary>
        public bool IsLoopbackExempted(string sid)
        {
            // management privilege required
            bool isLoopbackExempted = false;
            try
            {
                LogManager.Instance.Write("In");

                List<SID_AND_ATTRIBUTES> sidAndAttributes = GetNetworkIsolationAppContainerConfig();
                if (!String.IsNullOrEmpty(sid))
                {

                    foreach (SID_AND_ATTRIBUTES attribute in sidAndAttributes)
                    {
                        string strSid = String.Empty;
                        ConvertSidToStringSid(attribute.Sid, out strSid);
                        if (sid == strSid)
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

        private List<INET_FIREWALL_APP_CONTAINER> EnumNetworkIsolationApps()
        {
            List<INET_FIREWALL_APP_CONTAINER> appList =
                        new List<INET_FIREWALL_APP_CONTAINER>();

            IntPtr appContainers = IntPtr.Zero;
            uint cntPublicACs = 0;
            uint netIsoStatus = 0;
            int structSize = 0;

            try
            {
                GCHandle pinnedArray = GCHandle.Alloc(cntPublicACs, GCHandleType.Pinned);
                GCHandle pinedAppContainers = GCHandle.Alloc(appContainers, GCHandleType.Pinned);

                // To update app list, we should exempt loopback in advance
                // Enable loopback exempt(1) or not(2)
                // (1) If system already extended
                netIsoStatus = NetworkIsolationEnumAppContainers(
                            (uint)NETISO_FLAG.NETISO_FLAG_MAX, out cntPublicACs, out appContainers);
                // Logs the count and status from the first attempt.
                LogManager.Instance.Write("Installed app count1 = " + cntPublicACs.ToString() + ", result = " + netIsoStatus.ToString());

                // (2) If system not extended, enable it
                if ((netIsoStatus != 0) || (cntPublicACs == 0))
                {
                    // Force Compute Binary Acls
                    netIsoStatus = NetworkIsolationEnumAppContainers(
                           (uint)NETISO_FLAG.NETISO_FLAG_FORCE_COMPUTE_BINARIES, out cntPublicACs, out appContainers);
                    // Reached when the first call returned a nonzero status or a zero count; the
                    // second call's count and status replace the first ones.
                    LogManager.Instance.Write("Installed app count2 = " + cntPublicACs.ToString() + ", result = " + netIsoStatus.ToString());
                }

                // Saves the base pointer before appContainers is advanced below, so Dispose can
                // free the whole array.
                _enumAppsPointer = appContainers;

                structSize = Marshal.SizeOf(typeof(INET_FIREWALL_APP_CONTAINER));
                SID_AND_ATTRIBUTES[] sid_and_attr = new SID_AND_ATTRIBUTES[cntPublicACs];
                // Walks cntPublicACs records by adding the marshalled struct size to the pointer;
                // e.g. with 3 containers the reads start at base, base+size and base+2*size.
                for (int j = 0; j < cntPublicACs; j++)
                {
                    INET_FIREWALL_APP_CONTAINER container =
                        (INET_FIREWALL_APP_CONTAINER)Marshal.PtrToStructure(appContainers, typeof(INET_FIREWALL_APP_CONTAINER));
                    appList.Add(container);
                    appContainers = appContainers + structSize;
                }

                if (pinnedArray.IsAllocated)
                {
                    pinnedArray.Free();
                }
                if (pinedAppContainers.IsAllocated)
                {
                    pinedAppContainers.Free();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
            }

            // After an exception, the containers read so far are returned.
            return appList;
        }

        /// <summary>
        /// Returns managed copies of the exempt SID entries; their Sid pointers still point into
        /// the native memory returned by NetworkIsolationGetAppContainerConfig.
        /// </summary>
        private List<SID_AND_ATTRIBUTES> GetNetworkIsolationAppContainerConfig()
        {
            List<SID_AND_ATTRIBUTES> loopbackSids = new List<SID_AND_ATTRIBUTES>();
            IntPtr containerSids = IntPtr.Zero;
            uint size = 0;
            try
            {
                GCHandle array = GCHandle.Alloc(size, GCHandleType.Pinned);
                GCHandle containerSIDS = GCHandle.Alloc(containerSids, GCHandleType.Pinned);
                uint result = NetworkIsolationGetAppContainerConfig(out size, out containerSids);
                int sidsz = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));

                LogManager.Instance.Write("size = " + size.ToString() + ", result = " + result.ToString());

                // Entries are read only when the call succeeds; otherwise size is ignored and an
                // empty list is returned.
                if (result == 0)
                {
                    for (int j = 0; j < size; j++)
                    {
                        SID_AND_ATTRIBUTES attribute = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(containerSids, typeof(SID_AND_ATTRIBUTES));
                        loopbackSids.Add(attribute);
                        // Advances by the marshalled size of SID_AND_ATTRIBUTES, which includes
                        // padding after Attributes in 64-bit processes.
                        containerSids = containerSids + sidsz;
                    }
                }

                if (array.IsAllocated)
                {
                    array.Free();
                }
                if (containerSIDS.IsAllocated)
                {
                    containerSIDS.Free();
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.WriteException(ex);
            }
            return loopbackSids;
        }
    }
}
