/*
 * Prints each row that statNET's getstat_tcp returns, then, for each command-line name, the
 * process id and port it finds.
 */
#:project ../src/TCPAsm.csproj
using TCPAsm;

using (statNET net = new statNET()) {
    foreach (statTCPROW_NET row in net.getstat_tcp()) {
        Console.WriteLine($"{row.LocalAddr}:{row.LocalPort} {row.RemoteAddr}:{row.RemotePort} {row.Statestr} {row.PID} {row.ProcessName}");
    }
    foreach (string name in args) {
        Console.WriteLine($"{name}: id {net.getProcessId(name)}, port {net.getnetPort_gx2(name)}");
    }
}
