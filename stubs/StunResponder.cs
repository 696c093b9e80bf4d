// Stand-in for the public STUN server that StunClient asks (StunClient.SetCustomStunServer points
// it here): a UDP server on loopback that answers each binding request with the sender's address
// as XOR-MAPPED-ADDRESS.
using System.Net;
using System.Net.Sockets;

namespace Stubs;

public sealed class StunResponder : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource _cts = new();

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public StunResponder() => _ = ServeAsync();

    private async Task ServeAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UdpReceiveResult req;
            try { req = await _udp.ReceiveAsync(_cts.Token); } catch { return; }
            if (req.Buffer.Length < 20 || req.Buffer[0] != 0x00 || req.Buffer[1] != 0x01) continue;
            var reply = new byte[32];
            reply[1] = 0x01; reply[0] = 0x01;              // binding success response
            reply[3] = 12;                                  // one 12-byte attribute
            Array.Copy(req.Buffer, 4, reply, 4, 16);        // magic cookie and transaction id
            reply[21] = 0x20; reply[23] = 8;                // XOR-MAPPED-ADDRESS, length 8
            reply[25] = 0x01;                               // IPv4
            var port = req.RemoteEndPoint.Port ^ 0x2112;
            reply[26] = (byte)(port >> 8); reply[27] = (byte)port;
            var ip = req.RemoteEndPoint.Address.MapToIPv4().GetAddressBytes();
            byte[] cookie = [0x21, 0x12, 0xA4, 0x42];
            for (int i = 0; i < 4; i++) reply[28 + i] = (byte)(ip[i] ^ cookie[i]);
            await _udp.SendAsync(reply, req.RemoteEndPoint);
        }
    }

    public void Dispose() { _cts.Cancel(); _udp.Dispose(); }
}
