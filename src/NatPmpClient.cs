using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelteDor.Launcher;

/// <summary>
/// Port forwarding through NAT-PMP (RFC 6886), the other protocol home
/// routers ship besides UPnP, so the launcher tries it too.
///
/// The protocol is small binary over a single UDP datagram to port 5351 of the
/// default gateway. Everything here is best-effort: absence of a response is
/// not an error — it just means the router does not speak it.
/// </summary>
public sealed class NatPmpClient
{
    private const int Port = 5351;
    private const byte Version = 0;
    private const byte OpExternalAddress = 0;
    private const byte OpMapUdp = 1;
    private const byte OpMapTcp = 2;

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>The default gateway of the active network interface.</summary>
    public static IPAddress? FindGateway()
    {
        // Returns the first IPv4 gateway found, following the order the OS lists the adapters in.
        // With several active adapters, that may not be the one the default route uses.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var gw in nic.GetIPProperties().GatewayAddresses)
            {
                if (gw.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !gw.Address.Equals(IPAddress.Any))
                    return gw.Address;
            }
        }
        return null;
    }

    /// <summary>Ask the router for the IP it presents on the internet side.</summary>
    public string? GetExternalAddress(out string error)
    {
        error = string.Empty;
        var gateway = FindGateway();
        if (gateway == null)
        {
            error = "This machine has no default gateway.";
            return null;
        }

        // Request: version (0), opcode (0).
        var response = Exchange(gateway, new byte[] { 0, 0 }, out error);
        // A success reply to opcode 0 is 12 bytes: version, opcode, result (2), epoch seconds (4)
        // and the address (4).
        if (response == null || response.Length < 12)
            return null;
        if (!IsSuccess(response, 0, out error))
            return null;

        // Bytes 8-11 are the external IPv4 address.
        return new IPAddress(new[] { response[8], response[9], response[10], response[11] }).ToString();
    }

    /// <summary>
    /// Ask the router to forward a public port to this machine.
    /// externalPort is what it actually granted, which can differ.
    /// </summary>
    public bool TryMap(int port, bool tcp, out int externalPort, out string error)
    {
        externalPort = port;
        error = string.Empty;

        var gateway = FindGateway();
        if (gateway == null)
        {
            error = "This machine has no default gateway.";
            return false;
        }

        // Version, opcode, reserved (2), internal port (2), external port (2),
        // requested lifetime in seconds (4). A week.
        var request = new byte[12];
        request[0] = Version;
        request[1] = tcp ? OpMapTcp : OpMapUdp;
        // Offsets 2 and 3 stay zero as the reserved field. The cast keeps only the low 16 bits, so
        // a port outside 0 to 65535 wraps around.
        WriteUInt16(request, 4, (ushort)port);
        WriteUInt16(request, 6, (ushort)port);
        // 604800 seconds is 7 days, which is 7 × 24 × 3600. The router may grant less, and the
        // lifetime it returns at offset 12 is not read.
        WriteUInt32(request, 8, 604800);

        var response = Exchange(gateway, request, out error);
        // A success reply to a map request is 16 bytes: header (4), epoch (4), internal port (2),
        // external port (2) and lifetime (4).
        if (response == null || response.Length < 16)
            return false;
        if (!IsSuccess(response, request[1], out error))
            return false;

        // Bytes 10-11: the external port actually granted.
        externalPort = ReadUInt16(response, 10);
        // A different external port is treated as failure, because players would be given the
        // wrong port. The router's mapping still exists in that case.
        if (externalPort != port)
        {
            error = $"The router forwarded external port {externalPort} instead of {port}.";
            return false;
        }
        return true;
    }

    /// <summary>Remove our mapping. Best-effort, called when hosting is turned off.</summary>
    public bool TryUnmap(int port, bool tcp, out string error)
    {
        error = string.Empty;
        var gateway = FindGateway();
        // Returns false with an empty error when there is no gateway, unlike TryMap.
        if (gateway == null)
            return false;

        var request = new byte[12];
        request[0] = Version;
        request[1] = tcp ? OpMapTcp : OpMapUdp;
        WriteUInt16(request, 4, (ushort)port);
        // External port and lifetime both zero means "delete this mapping".
        WriteUInt16(request, 6, 0);
        WriteUInt32(request, 8, 0);

        // Counts any reply as done and never checks the result code.
        return Exchange(gateway, request, out error) != null;
    }

    private byte[]? Exchange(IPAddress gateway, byte[] request, out string error)
    {
        error = string.Empty;
        try
        {
            using var udp = new UdpClient();
            // ReceiveTimeout makes a silent router end in a SocketException rather than a blocking
            // Receive, and that exception is reported as "no NAT-PMP". A single send is made, with
            // no retries.
            udp.Client.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
            udp.Send(request, request.Length, new IPEndPoint(gateway, Port));

            var remote = new IPEndPoint(IPAddress.Any, 0);
            // Takes the first datagram from any sender and does not check that it came from the
            // gateway.
            return udp.Receive(ref remote);
        }
        catch (SocketException)
        {
            error = "The router did not answer NAT-PMP (it may only speak UPnP, or have both off).";
            return null;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    private static bool IsSuccess(byte[] response, byte requestedOp, out string error)
    {
        error = string.Empty;

        // The response opcode is the request opcode + 128.
        if (response[1] != (byte)(requestedOp | 0x80))
        {
            error = "The router answered a different request than the one that was sent.";
            return false;
        }

        int result = ReadUInt16(response, 2);
        if (result == 0)
            return true;

        error = result switch
        {
            1 => "The router speaks a newer version of NAT-PMP than this understands.",
            2 => "The router refuses port forwarding requests (error 2). It usually has to be enabled in its settings.",
            3 => "The router's network is down (error 3).",
            4 => "The router is out of resources for port mappings (error 4).",
            5 => "The router does not support this kind of mapping (error 5).",
            _ => $"The router refused the request (error {result}).",
        };
        return false;
    }

    private static void WriteUInt16(byte[] buffer, int offset, ushort value)
    {
        // NAT-PMP fields are big-endian, so the high byte goes first whatever the machine's byte
        // order.
        buffer[offset] = (byte)(value >> 8);
        buffer[offset + 1] = (byte)(value & 0xFF);
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16 & 0xFF);
        buffer[offset + 2] = (byte)(value >> 8 & 0xFF);
        buffer[offset + 3] = (byte)(value & 0xFF);
    }

    private static ushort ReadUInt16(byte[] buffer, int offset)
        => (ushort)(buffer[offset] << 8 | buffer[offset + 1]);
}
