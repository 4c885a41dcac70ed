/*
 * Lists the shares a server exposes by calling the Windows NetShareEnum API at information level 1
 * and copying each native record into a managed SHARE_INFO_1. The whole result is requested in one
 * call, and the native buffer is released with NetApiBufferFree once the copying is done. On
 * failure the result is not empty but holds a single placeholder entry that carries the error
 * code.
 */
using System;

namespace Jellyfish_Connect
{
    public class GetNetShares
    {
        private enum SHARE_TYPE : uint
        {
            STYPE_DISKTREE = 0,
            STYPE_PRINTQ = 1,
            STYPE_DEVICE = 2,
            STYPE_IPC = 3,
            /// <summary>
            /// A flag bit set on top of one of the base types, so the raw shi1_type of such a share
            /// differs from the plain base value.
            /// </summary>
            STYPE_SPECIAL = 0x80000000,
        }


        private enum NetError : uint
        {
            NERR_Success = 0,
            NERR_BASE = 2100,
            /// <summary>
            /// Offsets from NERR_BASE, e.g. 2100 + 16 = 2116.
            /// </summary>
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23),
        }

        /// <summary>
        /// Asks NetShareEnum to allocate a buffer large enough for every entry, so no resume loop
        /// is needed.
        /// </summary>
        private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;
        private const int NERR_Success = 0;

        /// <summary>
        /// Sequential layout with Unicode strings matches the native level-1 record, a wide-string
        /// pointer, a type value, then another wide-string pointer, so PtrToStructure can read it
        /// directly.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct SHARE_INFO_1
        {

            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;

            public SHARE_INFO_1(string sharename, uint sharetype, string remark)
            {
                this.shi1_netname = sharename;
                this.shi1_type = sharetype;
                this.shi1_remark = remark;
            }

            public override string ToString()
            {
                return shi1_netname;
            }
        }

        [System.Runtime.InteropServices.DllImport("Netapi32.dll", SetLastError = true)]
        private static extern int NetApiBufferFree(IntPtr Buffer);
        [System.Runtime.InteropServices.DllImport("Netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int NetShareEnum(
             System.Text.StringBuilder ServerName,
             int level,
             ref IntPtr bufPtr,
             uint prefmaxlen,
             ref int entriesread,
             ref int totalentries,
             ref int resume_handle
             );

        public SHARE_INFO_1[] EnumNetShares(string Server)
        {
            System.Collections.Generic.List<SHARE_INFO_1> ShareInfos = new System.Collections.Generic.List<SHARE_INFO_1>();
            int entriesread = 0;
            int totalentries = 0;
            int resume_handle = 0;
            // The marshaled record size is the stride between consecutive entries in the native
            // array.
            int nStructSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SHARE_INFO_1));
            IntPtr bufPtr = System.IntPtr.Zero;
            int ret = NetShareEnum(new System.Text.StringBuilder(Server), 1, ref bufPtr, MAX_PREFERRED_LENGTH, ref entriesread, ref totalentries, ref resume_handle);
            if (ret == NERR_Success)
            {
                IntPtr currentPtr = bufPtr;
                for (int i = 0; i < entriesread; i++)
                {
                    SHARE_INFO_1 shi1 = (SHARE_INFO_1)System.Runtime.InteropServices.Marshal.PtrToStructure(currentPtr, typeof(SHARE_INFO_1));
                    ShareInfos.Add(shi1);
                    currentPtr += nStructSize;
                }
                // By this point every entry has been copied into managed structs with managed
                // strings, so they do not depend on the buffer.
                NetApiBufferFree(bufPtr);
                return ShareInfos.ToArray();
            }
            else
            {
                // Failure is reported in band: one entry named "ERROR=" plus the status, e.g.
                // "ERROR=2116", with type 10, so callers must check the name rather than the array
                // length.
                ShareInfos.Add(new SHARE_INFO_1("ERROR=" + ret.ToString(), 10, string.Empty));
                return ShareInfos.ToArray();
            }
        }
    }
}
