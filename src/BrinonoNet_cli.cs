/*
 * Wraps a native TCP-table helper for managed callers: the constructor allocates the native
 * instance, each query passes it to a Module1 function, and getstat_tcp copies the native table
 * into managed statTCPROW_NET objects before freeing it. Dispose or the finalizer deletes the
 * native instance through Release. GC.KeepAlive after each native call keeps this object, and so
 * its finalizer, alive until native code has finished with stat_ins.
 */
namespace TCPAsm {
    /// <summary>
    /// Managed copy of one row filled by getstat_tcp; every numeric field is narrowed to ushort.
    /// </summary>
    public class statTCPROW_NET {
        public string LocalAddr;
        public string RemoteAddr;
        public string ProcessName;
        public string Statestr;
        public ushort LocalPort;
        public ushort RemotePort;
        public ushort Statenum;
        public ushort PID;
        public ushort size;
        public statTCPROW_NET() {}
    }
    public class statNET: System.IDisposable {
        private unsafe statCpp* stat_ins;
        private unsafe statTCPROW* stat_row;
        private statTCPROW_NET[] stat_row_net;
        /// <summary>
        /// Allocates a one-byte native instance through Module1.@new; Release deletes it with the
        /// same size.
        /// </summary>
        public unsafe statNET() {stat_ins = (statCpp*)Module1.@new(1u);}
        ~statNET() {
            Dispose(false);
        }
        private void Destroy() {Release();}
        private unsafe void Release() {
            stat_row_net = null;
            Module1.delete((void*)stat_ins, 1u);
            stat_ins = null;
            System.GC.KeepAlive((object)this);
        }
        public unsafe ulong getProcessId(string ProcessName) {
            ulong processId = Module1.getProcessId(stat_ins, Module1.str2wchr(ProcessName));
            System.GC.KeepAlive((object)this);
            return processId;
        }
        public unsafe ulong getnetPort_gx2(string ProcessName) {
            ulong port = Module1.getnetPort(stat_ins, Module1.str2wchr(ProcessName));
            System.GC.KeepAlive((object)this);
            return port;
        }
        public unsafe statTCPROW_NET[] getstat_tcp() {
            stat_row = Module1.getTcpTable(stat_ins);
            // The entry count is read as an int at byte offset 32 of the returned block.
            uint count = (uint)(*(int*)((nint)stat_row + 32));
            stat_row_net = new
            statTCPROW_NET[(int)count];
            for (uint i = 0u; i < count; i++) {
                stat_row_net[(int)i] = new
                statTCPROW_NET();
                // Rows are read at a 36-byte stride; for example, row 2 starts at byte 72, so its
                // remote address is the int at 76 and its state number is the int at 100.
                stat_row_net[(int)i].LocalAddr = Module1.chr2str(*(int*)((nint)stat_row + (int)(i * 36u)));
                stat_row_net[(int)i].RemoteAddr = Module1.chr2str(*(int*)((nint)stat_row + (int)(i * 36u) + 4));
                stat_row_net[(int)i].Statestr = Module1.conchr2str(*(int*)((nint)stat_row + (int)(i * 36u) + 12));
                stat_row_net[(int)i].ProcessName = Module1.wchr2str(*(int*)((nint)stat_row + (int)(i * 36u) + 8));
                stat_row_net[(int)i].LocalPort = (ushort)(*(int*)((nint)stat_row + (int)(i * 36u) + 16));
                stat_row_net[(int)i].RemotePort = (ushort)(*(int*)((nint)stat_row + (int)(i * 36u) + 20));
                stat_row_net[(int)i].Statenum = (ushort)(*(int*)((nint)stat_row + (int)(i * 36u) + 28));
                stat_row_net[(int)i].PID = (ushort)(*(int*)((nint)stat_row + (int)(i * 36u) + 24));
                stat_row_net[(int)i].size = (ushort)(*(int*)((nint)stat_row + (int)(i * 36u) + 32));
            }
            // The native table is freed only after every field has been copied.
            Module1.freeTcpTable((void*)stat_row);
            System.GC.KeepAlive((object)this);
            return stat_row_net;
        }
        protected virtual void Dispose(bool disposing) {
            // Both branches end in Release, so the flag changes only the path taken, not the
            // cleanup done.
            if (disposing) Destroy();
            else
                Release();
        }
        public void Dispose() {
            Dispose(true);
            // Suppressing finalization after cleanup stops the finalizer from running Release a
            // second time.
            System.GC.SuppressFinalize((object)this);
            System.GC.KeepAlive((object)this);
        }
    }
}
