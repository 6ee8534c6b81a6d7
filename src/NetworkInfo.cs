using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelteDor.Launcher;

/// <summary>
/// Reports where a host can be reached.
///
/// An operator who cannot give players a single plain address will not run a
/// server, so the launcher gathers the facts and tells them clearly.
/// </summary>
public static class NetworkInfo
{
    /// <summary>
    /// Every IPv4 address on a real network interface. Virtual adapters
    /// (WSL, Hyper-V, VirtualBox, VMware) are listed too, but last, because
    /// the one the operator wants is usually the physical one.
    /// </summary>
    public static List<IPAddress> LocalAddresses()
    {
        var addresses = new List<IPAddress>();
        var virtualOnes = new List<IPAddress>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            // The adapter name is matched by substring, so an unrelated name containing "tun" or
            // "tap-" is treated as virtual too.
            bool looksVirtual = LooksVirtual(nic.Description) || LooksVirtual(nic.Name);

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                if (IPAddress.IsLoopback(unicast.Address))
                    continue;

                // 169.254.x.x is a self-assigned link-local address. It means
                // the adapter could not get a real address at all, so other
                // hosts on the network cannot reach it.
                byte[] bytes = unicast.Address.GetAddressBytes();
                // List pattern on the four bytes: it matches any address that starts with 169.254.
                if (bytes is [169, 254, _, _])
                    continue;

                (looksVirtual ? virtualOnes : addresses).Add(unicast.Address);
            }
        }

        // The usable ones first. Showing the WSL address as the thing to hand
        // to players is worse than showing nothing, because it looks plausible.
        addresses.AddRange(virtualOnes);
        return addresses;
    }

    /// <summary>
    /// The address Windows itself would use to reach the internet — the
    /// source address of the default route. This is what a friend on the same
    /// network should be given.
    /// </summary>
    public static IPAddress? PreferredLocalAddress()
    {
        // Connecting a UDP socket sends nothing; it only makes the OS choose
        // a route and report which local address it chose for that route.
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(new IPEndPoint(IPAddress.Parse("8.8.8.8"), 53));
            if (socket.LocalEndPoint is IPEndPoint endPoint && !IPAddress.IsLoopback(endPoint.Address))
                return endPoint.Address;
        }
        catch (SocketException)
        {
            // No route at all — offline.
        }
        // Offline, falls back to the first non-virtual address, or null if there are no addresses.
        return LocalAddresses().FirstOrDefault();
    }

    /// <summary>
    /// The internet-facing address, as seen by an outside service. Null when
    /// offline or when the services are unreachable — it is a convenience, never
    /// a precondition.
    /// </summary>
    public static string? QueryPublicAddress()
    {
        // Two independent services, so one being down does not leave the
        // operator without the figure they need for port forwarding.
        string[] sources = ["https://api.ipify.org", "https://icanhazip.com"];

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        foreach (var url in sources)
        {
            try
            {
                // Blocks the caller for up to 6 seconds per service, so it runs twice that at
                // worst. The reply is trimmed because icanhazip ends it with a newline.
                string text = http.GetStringAsync(url).GetAwaiter().GetResult().Trim();
                // Anything that is not a bare IPv4 address, such as an IPv6 reply or an HTML error
                // page, moves on to the next service.
                if (IPAddress.TryParse(text, out var address) &&
                    address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address.ToString();
                }
            }
            catch
            {
                // Unreachable — try the next service.
            }
        }
        return null;
    }

    /// <summary>Is this an address that cannot be reached from outside the site?</summary>
    public static bool IsPrivate(string address)
    {
        // Anything that does not parse, and any IPv6 address, counts as not private.
        if (!IPAddress.TryParse(address, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return false;

        byte[] b = ip.GetAddressBytes();
        return b[0] switch
        {
            10 => true,                                   // 10.0.0.0/8
            127 => true,                                  // loopback
            172 => b[1] is >= 16 and <= 31,               // 172.16.0.0/12
            192 => b[1] == 168,                           // 192.168.0.0/16
            169 => b[1] == 254,                           // link-local
            100 => b[1] is >= 64 and <= 127,              // 100.64.0.0/10 (carrier NAT)
            _ => false
        };
    }

    /// <summary>Is this TCP port free to bind?</summary>
    public static bool IsPortFree(int port)
    {
        // Checked two ways, because either one alone misses a case:
        //   - A raw bind can succeed while another process holds a more
        //     specific binding.
        //   - The listeners table sees any named listener, but not one that
        //     exists only for the instant it is being set up.
        try
        {
            var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            if (listeners.Any(e => e.Port == port))
                return false;

            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The probe socket is disposed straight away, so the port is only free at the moment
            // of checking. Another process can take it before the server binds.
            probe.Bind(new IPEndPoint(IPAddress.Any, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>Is this UDP port free to bind?</summary>
    public static bool IsUdpPortFree(int port)
    {
        // As with TCP: the listeners table can miss a port that is in use, and
        // the bind can succeed while something else holds a more specific
        // binding.
        try
        {
            var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();
            if (listeners.Any(e => e.Port == port))
                return false;

            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Bind(new IPEndPoint(IPAddress.Any, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// First free port at or above <paramref name="preferred"/>.
    /// </summary>
    public static int FindFreePort(int preferred, Func<int, bool> isFree, int attempts = 20)
    {
        // With the default of 20 tries, preferred 7777 checks 7777 to 7796.
        for (int p = preferred; p < preferred + attempts; p++)
        {
            if (isFree(p))
                return p;
        }
        // When none are free it returns preferred anyway, so the caller gets a port that is taken
        // and no failure.
        return preferred;
    }

    private static bool LooksVirtual(string text)
    {
        string[] markers =
        {
            "virtual", "vmware", "hyper-v", "vethernet", "loopback", "vbox",
            "virtualbox", "tap-", "tun", "wsl", "docker", "bluetooth", "npcap",
            "zerotier", "tailscale", "pseudo", "wan miniport"
        };
        return markers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
    }
}
