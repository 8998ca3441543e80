/*
 * Builds a TCP table from Linux's /proc and looks up processes by name. getTcpTable first maps
 * each socket link target to its owning process, then parses each /proc/net/tcp line into a zeroed
 * native row array. Every table must be released with freeTcpTable. getnetPort combines the two:
 * it resolves the name to a PID, then builds, scans and frees its own table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace TCPAsm {
    internal struct statCpp {}
    internal struct statTCPROW {
        public int LocalAddr, RemoteAddr, ProcessName, Statestr, LocalPort, RemotePort, PID, Statenum, size;
    }
    // The module's native functions, read from Linux's /proc. A row's text slots are 4 bytes wide,
    // so they hold indexes into strs, the native strings that getTcpTable made and freeTcpTable frees.
    internal static unsafe class Module1 {
        /// <summary>
        /// Shared by every table, so freeTcpTable clears all entries; indexes held from any earlier
        /// table then stop being valid, and the next table starts again at 0.
        /// </summary>
        private static readonly List<nint> strs = new();
        /// <summary>
        /// Indexed by the hex st field of /proc/net/tcp, so 0A gives 10, LISTEN, and 01 gives
        /// ESTABLISHED.
        /// </summary>
        private static readonly string[] states = {"", "ESTABLISHED", "SYN_SENT", "SYN_RECV", "FIN_WAIT1", "FIN_WAIT2",
            "TIME_WAIT", "CLOSE", "CLOSE_WAIT", "LAST_ACK", "LISTEN", "CLOSING"};
        public static void* @new(uint size) {
            return NativeMemory.Alloc(size);
        }
        public static void delete(void* p, uint size) {
            NativeMemory.Free(p);
        }
        public static char* str2wchr(string s) {
            return (char*)Marshal.StringToHGlobalUni(s);
        }
        public static string chr2str(int i) {
            return Marshal.PtrToStringAnsi(strs[i]);
        }
        public static string conchr2str(int i) {
            return chr2str(i);
        }
        public static string wchr2str(int i) {
            return Marshal.PtrToStringUni(strs[i]);
        }
        private static int add(string s, bool uni = false) {
            strs.Add(uni ? Marshal.StringToHGlobalUni(s) : Marshal.StringToHGlobalAnsi(s));
            return strs.Count - 1;
        }
        public static statTCPROW* getTcpTable(statCpp* ins) {
            // "socket:[inode]" to the PID and name of the process that holds it.
            Dictionary<string, (int, string)> owners = new();
            // Processes whose fd directory cannot be read, or that exit mid-scan, are skipped, so
            // their sockets get PID 0 and an empty name.
            foreach (Process p in Process.GetProcesses()) {
                try {
                    foreach (string fd in Directory.GetFiles("/proc/" + p.Id + "/fd")) {
                        string link = new FileInfo(fd).LinkTarget;
                        if (link != null) owners[link] = (p.Id, p.ProcessName);
                    }
                } catch (Exception) {}
            }
            string[] lines = File.ReadAllLines("/proc/net/tcp");
            int count = lines.Length - 1;
            // At least one zeroed row is allocated, so a header-only file still yields a valid
            // pointer whose size reads 0.
            statTCPROW* rows = (statTCPROW*)NativeMemory.AllocZeroed((nuint)Math.Max(count, 1), (nuint)sizeof(statTCPROW));
            for (int i = 0; i < count; i++) {
                // "sl: local:port remote:port st ... inode", as hex in host byte order.
                string[] f = lines[i + 1].Split(new[] {' ', ':'}, StringSplitOptions.RemoveEmptyEntries);
                (int pid, string name) = owners.GetValueOrDefault("socket:[" + f[13] + "]", (0, ""));
                int state = Convert.ToInt32(f[5], 16);
                rows[i] = new statTCPROW {LocalAddr = add(new IPAddress(Convert.ToUInt32(f[1], 16)).ToString()),
                    RemoteAddr = add(new IPAddress(Convert.ToUInt32(f[3], 16)).ToString()), ProcessName = add(name, true),
                    Statestr = add(states[state]), LocalPort = Convert.ToInt32(f[2], 16), RemotePort = Convert.ToInt32(f[4], 16),
                    PID = pid, Statenum = state, size = count};
            }
            return rows;
        }
        public static void freeTcpTable(void* rows) {
            foreach (nint p in strs) Marshal.FreeHGlobal(p);
            strs.Clear();
            NativeMemory.Free(rows);
        }
        public static ulong getProcessId(statCpp* ins, char* ProcessName) {
            string name = new string(ProcessName);
            // Freed here, so the caller passes a pointer from str2wchr and must not reuse it.
            Marshal.FreeHGlobal((nint)ProcessName);
            Process[] found = Process.GetProcessesByName(name);
            return found.Length == 0 ? 0ul : (ulong)found[0].Id;
        }
        public static ulong getnetPort(statCpp* ins, char* ProcessName) {
            ulong id = getProcessId(ins, ProcessName);
            if (id == 0) return 0;
            statTCPROW* rows = getTcpTable(ins);
            int i = 0;
            while (i < rows->size && rows[i].PID != (int)id) i++;
            // The first PID match in file order decides, whether a listener or a connection; none
            // gives 0.
            ulong port = i < rows->size ? (ulong)rows[i].LocalPort : 0;
            freeTcpTable(rows);
            return port;
        }
    }
}
