/*
 * xUnit tests against real sockets: each test gets a fresh IPv4 loopback listener on a
 * system-chosen port and a fresh statNET, then checks the parsed rows, the name lookups, and that
 * disposal can be repeated.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TCPAsm;
using Xunit;

public class statNETTest {
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly statNET net = new statNET();
    /// <summary>
    /// Read after Start, when port 0 has been replaced by the port the system chose.
    /// </summary>
    private int port {get {return ((IPEndPoint)listener.LocalEndpoint).Port;}}
    public statNETTest() {listener.Start();}

    [Fact]
    public void getstat_tcp_lists_own_listener_and_connection() {
        using TcpClient client = new TcpClient(AddressFamily.InterNetwork);
        client.Connect(IPAddress.Loopback, port);
        using TcpClient accepted = listener.AcceptTcpClient();
        statTCPROW_NET[] rows = net.getstat_tcp();
        statTCPROW_NET listen = rows.Single(r => r.LocalPort == port && r.Statestr == "LISTEN");
        Assert.Equal("127.0.0.1", listen.LocalAddr);
        Assert.Equal(10, listen.Statenum);
        Assert.Equal((ushort)System.Environment.ProcessId, listen.PID);
        Assert.Equal(Process.GetCurrentProcess().ProcessName, listen.ProcessName);
        // Every row carries the total row count.
        Assert.Equal(rows.Length, listen.size);
        int clientPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
        // With the listener's port on the local side this selects the accepted socket's row; the
        // client's row has the ports swapped.
        statTCPROW_NET established = rows.Single(r => r.LocalPort == port && r.RemotePort == clientPort);
        Assert.Equal("ESTABLISHED", established.Statestr);
        Assert.Equal(1, established.Statenum);
    }

    [Fact]
    public void lookups_find_named_process_and_its_port_or_zero() {
        using Process child = Process.Start("bash", "-c \"exec sleep 5 3<>/dev/tcp/127.0.0.1/" + port + "\"");
        using TcpClient accepted = listener.AcceptTcpClient();
        // bash connects, then becomes sleep.
        Assert.True(System.Threading.SpinWait.SpinUntil(() => net.getProcessId("sleep") != 0, 5000));
        Assert.Equal((ulong)child.Id, net.getProcessId("sleep"));
        // The child's local port equals the accepted socket's remote port.
        Assert.Equal((ulong)((IPEndPoint)accepted.Client.RemoteEndPoint).Port, net.getnetPort_gx2("sleep"));
        Assert.Equal(0ul, net.getProcessId("no-such-process"));
        Assert.Equal(0ul, net.getnetPort_gx2("no-such-process"));
        child.Kill();
    }

    [Fact]
    public void dispose_and_finalizer_free_native_state() {
        net.Dispose();
        // A second Dispose must not throw.
        net.Dispose();
        // Left unreferenced so the collection below can finalize it.
        new statNET();
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
    }
}
