using System.Net;
using System.Net.Sockets;

namespace VelteDor.Launcher;

/// <summary>
/// Gets friends connecting from other networks: opens the firewall, discovers the router, and
/// verifies the result.
///
/// The honest part is the verification. What we actually confirm is that the public address and
/// port accept a connection - and when they do not, we say so plainly instead of calling it success.
/// </summary>
public sealed class HostingSetup
{
    public string Description => "0G Nova Adventure server";

    /// <summary>Optional. Without it only the join-by-code step is skipped, not hosting.</summary>
    public RendezvousClient? Rendezvous { get; set; }

    /// <summary>
    /// The whole job: open what can be opened on this machine, ask the rendezvous service how
    /// friends on the open internet are supposed to find it, and keep it listed.
    ///
    /// This builds on <see cref="Open"/> for the server path. Opening ports is a best case
    /// rather than the whole plan, because carriers have stopped giving their customers an
    /// address anything can reach.
    /// </summary>
    public Report Detect(int gatewayPort, int gamePort, string serverName, bool serverRunning)
    {
        // Open does the firewall, router and probe work first; the code below only decides the
        // method and adds the rendezvous fields.
        var report = Open(gatewayPort, serverRunning, gamePort);

        // The machine is on the open internet: this is the whole answer, and there is nothing
        // to share - a friend on a different network could in principle reach it as-is.
        if (report.LanAddress != null &&
            report.PublicAddress != null &&
            report.LanAddress == report.PublicAddress)
        {
            report.Method = HostingMethod.DirectPublic;
            report.RendezvousNote = "This machine has a public address, so friends reach it directly.";
            return report;
        }

        // A port the router forwards and the probe confirmed is a direct route.
        if (report.RouterMapped && report.Reachable == Reachability.Confirmed)
            report.Method = HostingMethod.PortForwarded;

        var rendezvous = Rendezvous;
        if (rendezvous == null)
        {
            // Without a rendezvous service only a port the probe confirmed is a direct route, whether
            // the router or the player forwarded it.
            report.Method = report.Reachable == Reachability.Confirmed ? HostingMethod.PortForwarded : HostingMethod.Blocked;
            report.RendezvousNote = "No rendezvous service is configured, so friends need your address.";
            return report;
        }

        // NAT is classified before registering because the punchable flag is sent along with the
        // registration.
        var nat = rendezvous.ClassifyNat();
        report.NatIsPunchable = nat.Punchable;
        report.NatNote = nat.Detail;

        if (!rendezvous.Register(serverName,
                gatewayPort,
                gamePort,
                nat.Punchable,
                out var error))
        {
            report.RendezvousNote = error;
            report.Method = report.Reachable == Reachability.Confirmed ? HostingMethod.PortForwarded : HostingMethod.Blocked;
            return report;
        }

        report.JoinCode = rendezvous.DisplayCode;
        report.RendezvousNote = rendezvous.Detail ?? string.Empty;

        // The rendezvous service reaches us from outside, which settles what a probe from inside cannot.
        if (rendezvous.DirectReachable)
        {
            report.Method = HostingMethod.PortForwarded;
            report.Reachable = Reachability.Confirmed;
        }
        else
        {
            // This overwrites the PortForwarded set above, so an outside check that fails outranks
            // a confirmed probe from inside. Carrier-grade NAT cannot be punched, as in DecideMethod.
            report.Method = nat.Punchable && !report.BehindCarrierNat ? HostingMethod.HolePunch : HostingMethod.Blocked;
        }

        // The service's view of the address replaces the router's, since it saw where the
        // connection really came from.
        if (!string.IsNullOrWhiteSpace(rendezvous.PublicAddress))
            report.PublicAddress = rendezvous.PublicAddress;

        // The service saw us connect from an address the internet could not reach at all - CGNAT,
        // which nothing this launcher does can fix.
        if (report.PublicAddress != null && NetworkInfo.IsPrivate(report.PublicAddress))
            report.BehindCarrierNat = true;

        return report;
    }

    /// <param name="gameUdpPort">
    /// The port NovaNet binds for UDP. Just as default-deny as TCP here, and just as silent about it:
    /// without this rule the server starts, looks healthy, and still never hears a packet - see
    /// <see cref="FirewallHelper.AllowPort(int, int, out string)"/>.
    /// </param>
    public Report Open(int port, bool serverRunning, int gameUdpPort = 0)
    {
        // Open is called only when hosting is being set up, so it is recorded as accepting outside
        // connections without checking.
        var report = new Report { Port = port, AcceptsOutsideConnections = true };

        var lanAddress = NetworkInfo.PreferredLocalAddress();
        report.LanAddress = lanAddress?.ToString();

        if (OperatingSystem.IsWindows())
        {
            if (FirewallHelper.AllowPort(port, gameUdpPort, out var firewallError))
            {
                report.FirewallOpen = true;
                report.FirewallNote = $"Windows Firewall allows TCP {port}.";
            }
            else
            {
                report.FirewallOpen = false;
                report.FirewallNote = firewallError;
            }
        }
        else
        {
            report.FirewallNote = $"Allow inbound TCP {port} in this machine's firewall.";
        }

        // Four is passed to Discover as-is; it is the same value used in Diagnose and Close.
        if (_upnp.Discover(out var upnpError, 4))
        {
            if (_upnp.AddPortMapping(port, Description, out var mapError))
            {
                report.RouterMapped = true;
                report.RouterNote = $"The router forwards port {port} to this PC.";
            }
            else
            {
                report.RouterNote = mapError;
            }

            // The external address is taken even when mapping failed, since discovery alone is
            // enough to ask for it.
            report.PublicAddress = _upnp.GetExternalAddress(out _);
        }
        else
        {
            report.RouterNote = upnpError;
        }

        // Many routers only do NAT-PMP, and UPnP simply finding no gateway means nothing else is
        // tried. Without this a perfectly forwardable home router earns no credit.
        if (!report.RouterMapped)
        {
            var pmp = new NatPmpClient();
            if (pmp.TryMap(port, tcp: true, out _, out var pmpError))
            {
                report.RouterMapped = true;
                report.RouterNote = $"The router forwards port {port} to this PC (NAT-PMP).";
            }
            else if (!string.IsNullOrWhiteSpace(pmpError) && string.IsNullOrWhiteSpace(report.RouterNote))
            {
                // A UPnP error is kept in preference to a NAT-PMP one, so the first reason shown
                // is the one from the first router protocol tried.
                report.RouterNote = pmpError;
            }

            // ??= keeps any address UPnP already gave; the outside lookup below is the last
            // fallback.
            report.PublicAddress ??= pmp.GetExternalAddress(out _);
        }

        report.PublicAddress ??= NetworkInfo.QueryPublicAddress();

        // UPnP can hand this PC an address the internet still cannot reach, and probing that address
        // from inside the network has never been a valid test of carrier-grade NAT.
        if (report.PublicAddress != null && NetworkInfo.IsPrivate(report.PublicAddress))
            report.BehindCarrierNat = true;

        // With no server running, nothing can answer, so the result stays Unknown rather than
        // being recorded as a failure.
        if (serverRunning && report.PublicAddress != null && !report.BehindCarrierNat)
            report.Reachable = Probe(report.PublicAddress, port);

        return report;
    }

    /// <summary>Discovers rather than assumes, so option 3 tells the truth about a port that is not there.</summary>
    public Report Diagnose(int port, bool serverRunning, bool acceptsOutsideConnections)
    {
        var report = new Report { Port = port, AcceptsOutsideConnections = acceptsOutsideConnections };
        report.LanAddress = NetworkInfo.PreferredLocalAddress()?.ToString();

        if (OperatingSystem.IsWindows())
        {
            // This only reads the current rules and adds nothing, so running a diagnosis never
            // shows the permission prompt.
            report.FirewallOpen = FirewallHelper.RuleExists(port);
            report.FirewallNote = report.FirewallOpen
                ? $"A rule named \"{FirewallHelper.RuleName}\" allows TCP {port}."
                : $"No rule of ours allows TCP {port} yet. Option 4 adds one.";
        }

        // Report what the router actually says, rather than what was hoped for.
        if (_upnp.Discover(out var error, 4))
        {
            // Asks whether a mapping to this PC exists, rather than adding one as Open does.
            report.RouterMapped = _upnp.HasMappingToUs(port);
            report.RouterNote = report.RouterMapped
                ? $"The router forwards port {port} to this PC."
                : $"The router supports port forwarding but is not forwarding {port} here yet.";

            report.PublicAddress = _upnp.GetExternalAddress(out _);
        }
        else
        {
            report.RouterNote = error;
        }

        report.PublicAddress ??= NetworkInfo.QueryPublicAddress();

        // A "public" address that is itself private means the carrier runs NAT in front of us.
        // Probing it from inside would connect through the LAN and look "confirmed", which is
        // exactly the misleading green light this avoids.
        if (report.PublicAddress != null && NetworkInfo.IsPrivate(report.PublicAddress))
            report.BehindCarrierNat = true;

        if (serverRunning && report.PublicAddress != null && !report.BehindCarrierNat)
            report.Reachable = Probe(report.PublicAddress, port);

        if (Rendezvous != null)
        {
            var nat = Rendezvous.ClassifyNat();
            report.NatIsPunchable = nat.Punchable;
            report.NatNote = nat.Detail;
        }

        report.Method = DecideMethod(report, acceptsOutsideConnections);
        return report;
    }

    /// <summary>
    /// Checked in order: hosting off, then a public address, then a confirmed probe, then punchable
    /// NAT, and Blocked when none of these holds.
    /// </summary>
    private static HostingMethod DecideMethod(Report report, bool hostingEnabled)
    {
        if (!hostingEnabled) return HostingMethod.LanOnly;
        if (report.LanAddress != null &&
            report.PublicAddress != null &&
            report.LanAddress == report.PublicAddress) return HostingMethod.DirectPublic;

        // A confirmed probe counts as forwarded even when the router check found no mapping, such
        // as a port forwarded by hand.
        if (report.Reachable == Reachability.Confirmed) return HostingMethod.PortForwarded;

        // Friends can still connect without any router cooperation - but only over NAT that keeps
        // one public mapping per inside port. A carrier-grade NAT (its external address is not
        // really external at all) cannot be punched, and saying "hole punch" there would send the
        // player straight into a dead end.
        if (report.NatIsPunchable && !report.BehindCarrierNat) return HostingMethod.HolePunch;

        return HostingMethod.Blocked;
    }

    public bool Close(int port, out string note)
    {
        // Discovery found by an earlier call is reused; when discovery fails here, its error
        // becomes the note, unless the router takes back the mapping Open made through NAT-PMP.
        if (!_upnp.IsDiscovered && !_upnp.Discover(out note, 4))
        {
            if (!new NatPmpClient().TryUnmap(port, tcp: true, out _)) return false;
            note = $"The router no longer forwards port {port} (NAT-PMP).";
            return true;
        }

        var ok = _upnp.DeletePortMapping(port, out var error);
        note = ok ? $"The router no longer forwards port {port}." : error;
        return ok;
    }

    private static Reachability Probe(string publicAddress, int port)
    {
        try
        {
            using var client = new TcpClient();
            // BeginConnect with a wait gives a four second limit; a plain Connect to an address
            // that drops packets could hang far longer.
            var connect = client.BeginConnect(IPAddress.Parse(publicAddress), port, null, null);
            var responded = connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(4));

            if (!responded) return Reachability.NotConfirmed;
            // EndConnect throws when the connection was refused, and the catch below turns that
            // into NotConfirmed.
            client.EndConnect(connect);
            return client.Connected ? Reachability.Confirmed : Reachability.NotConfirmed;
        }
        catch
        {
            return Reachability.NotConfirmed;
        }
    }

    /// <summary>What to tell a player, stated as fact rather than as something they have to work out.</summary>
    public static void Print(Report report)
    {
        Console.WriteLine();

        if (report.JoinCode != null)
        {
            Console.WriteLine("  FRIENDS JOIN WITH THIS CODE");
            Console.WriteLine();
            Console.WriteLine("        " + report.JoinCode);
            Console.WriteLine();
            Console.WriteLine("   They pick Multiplayer, then Join a Friend, and type it in.");
            Console.WriteLine();
        }

        Console.WriteLine("  ADDRESSES TO SHARE");
        Console.WriteLine("   Same house / same wifi :  " + report.LanUrl);
        // Checked before PublicAddress, because behind carrier NAT the address is known but
        // useless to friends.
        if (report.BehindCarrierNat)
        {
            // Printing an address here would send friends to one that cannot be reached.
            Console.WriteLine("   Over the internet      :  not possible on this connection");
        }
        else if (report.PublicAddress != null)
        {
            Console.WriteLine("   Over the internet      :  " + report.PublicUrl);
        }
        else
        {
            Console.WriteLine("   Over the internet      :  could not work out your public address");
        }

        Console.WriteLine();
        Console.WriteLine("  WHAT WAS SET UP");
        Console.WriteLine("   [" + (report.AcceptsOutsideConnections ? "ok" : "--") + "] Server accepting outside connections");
        Console.WriteLine("        " + (report.AcceptsOutsideConnections
            ? "The server listens for other machines, not just this one."
            : "OFF - the server only listens to this PC. Turn on \"Let friends connect\"."));

        Console.WriteLine("   [" + (report.FirewallOpen ? "ok" : "--") + "] Windows Firewall");
        Console.WriteLine("        " + Indent(report.FirewallNote));

        Console.WriteLine("   [" + (report.RouterMapped ? "ok" : "--") + "] Router port forwarding");
        Console.WriteLine("        " + Indent(report.RouterNote));

        if (!string.IsNullOrWhiteSpace(report.NatNote))
        {
            Console.WriteLine("   [" + (report.NatIsPunchable ? "ok" : "--") + "] Introducing players directly");
            Console.WriteLine("        " + Indent(report.NatNote));
        }

        if (!string.IsNullOrWhiteSpace(report.RendezvousNote))
        {
            Console.WriteLine("   [" + (report.JoinCode != null ? "ok" : "--") + "] Join code service");
            Console.WriteLine("        " + Indent(report.RendezvousNote));
        }

        Console.WriteLine();
        Console.WriteLine("  HOW FRIENDS WILL CONNECT: " + Explain(report.Method));

        Console.WriteLine();

        // A mapping cannot fix this; the only honest thing to say is what does work.
        if (report.BehindCarrierNat)
        {
            Console.WriteLine("  YOUR INTERNET CONNECTION CANNOT ACCEPT INCOMING CONNECTIONS.");
            Console.WriteLine("  The router's own public address (" + report.PublicAddress + ") is a private one,");
            Console.WriteLine("  which means your provider shares one address between many customers");
            Console.WriteLine("  (carrier-grade NAT). No router setting can change this.");
            Console.WriteLine();
            Console.WriteLine("  What still works:");
            Console.WriteLine("   - anyone in your house, on the same wifi, using the first address above");
            Console.WriteLine("   - asking your provider for a public IP address (often free, sometimes paid)");
            Console.WriteLine("   - running the server on a rented VPS instead of this PC");
            Console.WriteLine();
            // Returns early, so neither the reachability result nor the manual port forwarding
            // steps are printed, since neither can help here.
            return;
        }

        switch (report.Reachable)
        {
            case Reachability.Confirmed:
                Console.WriteLine("  CONFIRMED: something outside your network answered on that address.");
                Console.WriteLine("  Give your friends the internet address above.");
                break;

            case Reachability.NotConfirmed:
                // Many routers refuse to connect back to their own public address, so the address
                // may still be right; state it rather than warning the player off.
                Console.WriteLine("  COULD NOT CONFIRM the internet address from this PC.");
                Console.WriteLine("  That is not proof it is closed - many routers refuse to connect back to");
                Console.WriteLine("  their own public address. Have a friend try it; that is the real test.");
                break;

            default:
                Console.WriteLine("  Start the server, then run this again to have it tested.");
                break;
        }

        // The manual steps name TCP only; the UDP game port is not part of them.
        if (!report.RouterMapped)
        {
            Console.WriteLine();
            Console.WriteLine("  If friends outside your house cannot connect, forward the port by hand:");
            Console.WriteLine("   open your router's settings (usually http://192.168.1.1 or http://192.168.0.1)");
            Console.WriteLine("   find \"Port Forwarding\", and add:");
            Console.WriteLine($"     external port {report.Port}  ->  {report.LanAddress ?? "this PC"} port {report.Port}, protocol TCP");
        }

        Console.WriteLine();
    }

    private static string Explain(HostingMethod method) => method switch
    {
        HostingMethod.DirectPublic => "straight to this machine - it already has a public address.",
        HostingMethod.PortForwarded =>
            "straight to this machine, through the port the router is forwarding.\n" +
            "  Confirmed by connecting back from outside your network.",
        HostingMethod.HolePunch =>
            "through a direct link arranged for them.\n" +
            "  Your router will not open a port, but it behaves predictably enough that\n" +
            "  friends can still be connected straight to you. Nothing relays your game.",
        HostingMethod.Blocked => "they cannot, automatically. See the manual port forwarding note below.",
        _ => "only this computer can connect at the moment.",
    };

    /// <summary>
    /// Multi-line notes stay aligned under the item they belong to.
    /// Single-line values pass through unchanged.
    /// </summary>
    private static string Indent(string text) => text.Replace("\n", "\n        ");

    private readonly UpnpClient _upnp = new();
    public sealed class Report
    {
        public int Port { get; init; }
        public bool AcceptsOutsideConnections { get; set; }
        public bool FirewallOpen { get; set; }
        public bool RouterMapped { get; set; }
        public string? LanAddress { get; set; }
        public string? PublicAddress { get; set; }

        /// <summary>
        /// True when the public address found is itself private, non-routable - so no friend outside the
        /// house can ever reach it, and no router setting will change that. See <see cref="NetworkInfo.IsPrivate"/>.
        /// </summary>
        public bool BehindCarrierNat { get; set; }
        public HostingMethod Method { get; set; }

        /// <summary>The short code friends type. Null when there is no rendezvous service.</summary>
        public string? JoinCode { get; set; }

        /// <summary>True when the NAT classification found a predictable NAT - see <see cref="NatNote"/>.</summary>
        public bool NatIsPunchable { get; set; }
        public string FirewallNote { get; set; } = string.Empty;
        public string RouterNote { get; set; } = string.Empty;
        public string NatNote { get; set; } = string.Empty;
        public string RendezvousNote { get; set; } = string.Empty;

        public Reachability Reachable { get; set; } = Reachability.Unknown;

        /// <summary>
        /// With no LAN address found, the LAN URL falls back to localhost, which works only on this
        /// PC.
        /// </summary>
        public string LanUrl => $"ws://{LanAddress ?? "localhost"}:{Port}/ws";
        /// <summary>
        /// Empty rather than null when there is no public address; Print checks PublicAddress
        /// before using it.
        /// </summary>
        public string PublicUrl => PublicAddress != null ? $"ws://{PublicAddress}:{Port}/ws" : "";
    }

    public enum HostingMethod
    {
        /// <summary>Hosting is off; only this PC (and its own network) can connect.</summary>
        LanOnly,

        /// <summary>This machine has a public address itself - no router in the path at all.</summary>
        DirectPublic,

        /// <summary>The router forwards the port straight to this PC; friends connect to the gateway.</summary>
        PortForwarded,

        /// <summary>No port opening exists, but the NAT is predictable enough to find friends and connect them.</summary>
        HolePunch,

        /// <summary>Nothing automatic worked - this connection can only be reached by hand-configured forwarding.</summary>
        Blocked,
    }

    public enum Reachability
    {
        Unknown,

        // The probe connected to the public address and port - verified, not inferred.
        Confirmed,

        // Nothing answered. Often just a router that refuses hairpin / loopback connections,
        // so this is not a reliable "closed" reading.
        NotConfirmed,
    }
}
