/*
 * Finds a router by multicasting one SSDP search and reading replies until a deadline. It then
 * fetches the description each reply's LOCATION header points to and keeps the control URL and
 * service type of the first WAN IP or PPP connection service it finds. Those two fields are the
 * state every later request shares. Call wraps an action and its argument XML in a SOAP envelope,
 * posts it to the control URL with a matching SOAPAction header, and turns a refusal into a
 * sentence. Until Discover succeeds, Call sends nothing and returns null with an error, and every
 * network call blocks the caller.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VelteDor.Launcher;

/// <summary>
/// Port forwarding through UPnP: finds the router's Internet Gateway Device with an SSDP search,
/// reads its description for the WAN connection's control URL, and asks it over SOAP.
/// </summary>
public sealed class UpnpClient
{
    /// <summary>
    /// The SSDP multicast group and port that the single search message is sent to.
    /// </summary>
    private static readonly IPEndPoint SsdpGroup = new(IPAddress.Parse("239.255.255.250"), 1900);

    /// <summary>
    /// ReadDescription walks the description in document order and takes the first service whose
    /// type is in this list, so neither type is preferred over the other.
    /// </summary>
    private static readonly string[] ServiceTypes =
    [
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    ];

    /// <summary>
    /// Shared by the description download and every SOAP call, so each request is cut off after 6
    /// seconds. The timeout surfaces as an exception that Discover or Call catches.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Null until ReadDescription finds an accepted service. IsDiscovered and Call both test it.
    /// </summary>
    private string? _controlUrl;
    /// <summary>
    /// Used both as the namespace of the action element and inside the SOAPAction header, so it
    /// must belong to the same service as the control URL.
    /// </summary>
    private string? _serviceType;

    public bool IsDiscovered => _controlUrl != null;

    /// <summary>Searches the network for the router and reads where its port mappings are controlled.</summary>
    public bool Discover(out string error, int timeoutSeconds)
    {
        error = string.Empty;
        // Cleared first so that a failed search leaves IsDiscovered false instead of keeping an
        // earlier router.
        _controlUrl = null;
        try
        {
            // Bound to any local address on an ephemeral port, so the replies to the search arrive
            // at this socket.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            // MX: 2 lets devices wait up to two seconds before answering, so a timeoutSeconds
            // below that can end before a slow router replies.
            var search = Encoding.ASCII.GetBytes(
                "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\n" +
                "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
            udp.Send(search, search.Length, SsdpGroup);

            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                // Each receive may wait only for the time left, and never less than 1 ms, because
                // a ReceiveTimeout of 0 means wait forever. For example, with a 5 s timeout and
                // 3.2 s already spent, the next receive waits 1800 ms.
                udp.Client.ReceiveTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                var from = new IPEndPoint(IPAddress.Any, 0);
                // When the wait runs out, Receive throws SocketException. The catch swallows it,
                // and control falls through to the "no router answered" error.
                var answer = Encoding.ASCII.GetString(udp.Receive(ref from));
                // Multiline lets ^ match at the start of every header line. The URL is taken up to
                // the first whitespace, which leaves out the trailing CR.
                var location = Regex.Match(answer, @"^LOCATION:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // Replies with no LOCATION, or whose description lists no accepted service, are
                // skipped and the loop keeps listening. A description that fails to download or
                // parse throws, which ends the whole search with the "could not be read" error.
                if (location.Success && ReadDescription(location.Groups[1].Value))
                    return true;
            }
        }
        catch (SocketException)
        {
        }
        catch (Exception ex)
        {
            error = "The router's UPnP answer could not be read: " + ex.Message;
            return false;
        }

        error = "No router answered UPnP. It may have UPnP turned off in its settings.";
        return false;
    }

    /// <summary>Forwards the same TCP port outside and in to this PC.</summary>
    public bool AddPortMapping(int port, string description, out string error)
    {
        // The external and internal ports are the same number. The internal client is the address
        // this PC uses to reach the router, so on a machine with several interfaces the forwarding
        // points at the right one.
        var lan = LocalAddressTowardsRouter();
        // An empty NewRemoteHost and a lease duration of 0 ask for a mapping open to any remote
        // host with no expiry. The description is XML-escaped because it is placed into the body
        // as it stands.
        var reply = Call("AddPortMapping",
            $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>TCP</NewProtocol>" +
            $"<NewInternalPort>{port}</NewInternalPort><NewInternalClient>{lan}</NewInternalClient><NewEnabled>1</NewEnabled>" +
            $"<NewPortMappingDescription>{System.Security.SecurityElement.Escape(description)}</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration>",
            out error);
        return reply != null;
    }

    public string? GetExternalAddress(out string error)
    {
        var reply = Call("GetExternalIPAddress", string.Empty, out error);
        // The element is matched by local name only, so it doesn't matter which namespace the
        // answer uses. A missing or empty value gives null.
        var address = reply?.Descendants().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value.Trim();
        return string.IsNullOrEmpty(address) ? null : address;
    }

    /// <summary>Whether the router already forwards this TCP port to this PC.</summary>
    public bool HasMappingToUs(int port)
    {
        // The error is thrown away, so a missing entry and a failed request both end as false.
        var reply = Call("GetSpecificPortMappingEntry",
            $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>TCP</NewProtocol>", out _);
        var client = reply?.Descendants().FirstOrDefault(e => e.Name.LocalName == "NewInternalClient")?.Value.Trim();
        // The mapping's internal client text must equal this PC's current address exactly, so a
        // forwarding to another device counts as not ours.
        return client != null && client == LocalAddressTowardsRouter();
    }

    /// <summary>
    /// A port with no mapping comes back false, and when the router sends error 714 the message is
    /// "no such port forwarding".
    /// </summary>
    public bool DeletePortMapping(int port, out string error)
        => Call("DeletePortMapping",
            $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>TCP</NewProtocol>",
            out error) != null;

    private bool ReadDescription(string location)
    {
        // Blocks on the download. An HTTP failure or malformed XML throws up to Discover.
        var xml = XDocument.Parse(_http.GetStringAsync(location).GetAwaiter().GetResult());
        // Descendants walks the whole tree, so services nested in sub-devices are found too.
        // Matching by local name avoids handling the description's namespace.
        foreach (var service in xml.Descendants().Where(e => e.Name.LocalName == "service"))
        {
            var type = service.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceType")?.Value.Trim();
            var control = service.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value.Trim();
            if (type == null || control == null || !ServiceTypes.Contains(type))
                continue;
            _serviceType = type;
            _controlUrl = new Uri(new Uri(location), control).ToString();
            return true;
        }
        return false;
    }

    private XDocument? Call(string action, string arguments, out string error)
    {
        error = string.Empty;
        // No SOAP request goes out before Discover has succeeded.
        if (_controlUrl == null)
        {
            error = "The router has not been found yet.";
            return null;
        }
        try
        {
            // The arguments are inserted without escaping, so callers must pass well-formed XML
            // fragments.
            var body =
                "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
                $"<u:{action} xmlns:u=\"{_serviceType}\">{arguments}</u:{action}></s:Body></s:Envelope>";
            using var request = new HttpRequestMessage(HttpMethod.Post, _controlUrl)
            {
                Content = new StringContent(body, Encoding.UTF8, "text/xml"),
            };
            // The header value is the service type and the action joined by '#', wrapped in double
            // quotes.
            request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{_serviceType}#{action}\"");
            using var response = _http.SendAsync(request).GetAwaiter().GetResult();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Only a success status is parsed. A parse failure there is caught below and reported
            // as the router not answering.
            if (response.IsSuccessStatusCode)
                return XDocument.Parse(text);

            // The UPnP code is read from the errorCode element of the fault. With no code the
            // group value is empty and the message falls back to the status, so a 500 without a
            // code gives "The router refused the request (HTTP 500)."
            var code = Regex.Match(text, @"<errorCode>(\d+)</errorCode>").Groups[1].Value;
            error = code switch
            {
                "714" => "The router has no such port forwarding.",
                "718" => "Another device already has that port forwarded on the router. Pick another port or remove that forwarding.",
                "606" or "401" => "The router refuses port forwarding requests. It usually has to be enabled in its settings.",
                _ => $"The router refused the request ({(code.Length > 0 ? "UPnP error " + code : "HTTP " + (int)response.StatusCode)}).",
            };
            return null;
        }
        catch (Exception ex)
        {
            // GetBaseException reaches the innermost cause, for example the socket error
            // underneath an HTTP failure.
            error = "The router did not answer: " + ex.GetBaseException().Message;
            return null;
        }
    }

    /// <summary>This PC's address on the router's network: the one a socket towards the router leaves from.</summary>
    private string LocalAddressTowardsRouter()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Relies on _controlUrl already being set. Connecting a UDP socket sends no packet; it
        // only picks the route, and with it the local address the router sees.
        socket.Connect(new Uri(_controlUrl!).Host, 1900);
        return ((IPEndPoint)socket.LocalEndPoint!).Address.ToString();
    }
}
