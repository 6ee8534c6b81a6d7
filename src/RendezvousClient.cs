using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VelteDor.Launcher;

/// <summary>
/// The join-code service: it hands this server a short code friends can type, tells it how the
/// internet sees it, introduces players when no port is open, and keeps the public server list.
/// </summary>
public sealed class RendezvousClient
{
    /// <summary>The UDP ports asked for the NAT classification until the service has named its own.</summary>
    private static readonly int[] DefaultUdpPorts = [25010, 25011];

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public string BaseUrl { get; set; } = "https://rendezvous.example";

    public bool IsRegistered => !string.IsNullOrEmpty(ServerId);

    /// <summary>The code friends type, such as NOVA-7K-Q2.</summary>
    public string? DisplayCode { get; private set; }
    public string? ServerId { get; private set; }
    public string? Secret { get; private set; }

    /// <summary>"Direct", "HolePunch" or "Unreachable", as the service judged it.</summary>
    public string? Method { get; private set; }
    public IReadOnlyList<int> UdpPorts { get; private set; } = [];
    public bool DirectReachable { get; private set; }
    public string? PublicAddress { get; private set; }
    public string? Detail { get; private set; }
    public bool GameSocketBound { get; private set; }
    public bool Joinable { get; private set; }

    /// <summary>What the NAT in front of this machine does with one local UDP socket.</summary>
    public sealed record NatClassification(bool Punchable, string Detail);

    /// <summary>
    /// Asks two of the service's UDP ports, from one local socket, which public endpoint they saw.
    /// A NAT that shows both the same endpoint keeps one mapping per socket, so it can be punched.
    /// </summary>
    public NatClassification ClassifyNat()
    {
        var ports = UdpPorts.Count >= 2 ? UdpPorts : DefaultUdpPorts;
        try
        {
            var host = Dns.GetHostAddresses(new Uri(BaseUrl).Host)
                .First(a => a.AddressFamily == AddressFamily.InterNetwork);
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            udp.Client.ReceiveTimeout = 2000;
            var seen = new List<string>();
            foreach (var port in ports.Take(2))
            {
                var probe = Encoding.ASCII.GetBytes("probe");
                udp.Send(probe, probe.Length, new IPEndPoint(host, port));
                var from = new IPEndPoint(IPAddress.Any, 0);
                seen.Add(Encoding.ASCII.GetString(udp.Receive(ref from)).Trim());
            }

            return seen[0] == seen[1]
                ? new NatClassification(true, $"Your router keeps one public endpoint per connection ({seen[0]}), so players can be introduced directly.")
                : new NatClassification(false, $"Your router changes the public endpoint per destination ({seen[0]}, then {seen[1]}), so players cannot be introduced directly.");
        }
        catch (Exception ex)
        {
            return new NatClassification(false, "The join-code service's NAT check did not answer (" + ex.Message + ").");
        }
    }

    /// <summary>Asks the service for a new identity and join code.</summary>
    public bool Register(string name, int gatewayPort, int gamePort, bool punchable, out string error)
    {
        var reply = Post("/api/register", new { name, gatewayPort, gamePort, punchable }, out error);
        if (reply is null)
            return false;
        Adopt(reply);
        return true;
    }

    /// <summary>Takes a saved identity back, so the join code survives a restart. False when the service no longer knows it.</summary>
    public bool Resume(string serverId, string secret, string? joinCode, out string error)
    {
        var reply = Post("/api/resume", new { serverId, secret, joinCode }, out error);
        if (reply is null)
            return false;
        Adopt(reply);
        return true;
    }

    /// <summary>Keeps the registration alive. False when the service has forgotten it, or cannot be reached.</summary>
    public bool Heartbeat(bool full, out string error)
    {
        var reply = Post("/api/heartbeat", new { serverId = ServerId, secret = Secret, full }, out error);
        if (reply is null)
            return false;
        GameSocketBound = reply.GameSocketBound;
        Joinable = reply.Joinable;
        return true;
    }

    /// <summary>Tells the service this server is gone, and forgets the identity.</summary>
    public void Unregister()
    {
        if (IsRegistered)
            Post("/api/unregister", new { serverId = ServerId, secret = Secret }, out _);
        ServerId = Secret = DisplayCode = Method = PublicAddress = Detail = null;
        UdpPorts = [];
        DirectReachable = GameSocketBound = Joinable = false;
    }

    /// <summary>Shows or hides this server in the public list.</summary>
    public bool SetListing(bool published, string name, IReadOnlyList<string> tags, out string error)
        => Post("/api/listing", new { serverId = ServerId, secret = Secret, published, name, tags }, out error) is not null;

    private void Adopt(Reply reply)
    {
        ServerId = reply.ServerId;
        Secret = reply.Secret;
        DisplayCode = reply.JoinCode;
        Method = reply.Method;
        UdpPorts = reply.UdpPorts ?? [];
        DirectReachable = reply.DirectReachable;
        PublicAddress = reply.PublicAddress;
        Detail = reply.Detail;
        GameSocketBound = reply.GameSocketBound;
        Joinable = reply.Joinable;
    }

    private Reply? Post(string path, object payload, out string error)
    {
        error = string.Empty;
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(payload, Json), Encoding.UTF8, "application/json");
            using var response = _http.PostAsync(BaseUrl.TrimEnd('/') + path, content).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var reply = string.IsNullOrWhiteSpace(body) ? new Reply() : JsonSerializer.Deserialize<Reply>(body, Json) ?? new Reply();
            if (response.IsSuccessStatusCode)
                return reply;
            error = reply.Error ?? $"The join-code service refused the request (HTTP {(int)response.StatusCode}).";
            return null;
        }
        catch (Exception ex)
        {
            error = "The join-code service could not be reached (" + ex.GetBaseException().Message + ").";
            return null;
        }
    }

    private sealed class Reply
    {
        public string? ServerId { get; set; }
        public string? Secret { get; set; }
        public string? JoinCode { get; set; }
        public string? Method { get; set; }
        public List<int>? UdpPorts { get; set; }
        public bool DirectReachable { get; set; }
        public string? PublicAddress { get; set; }
        public string? Detail { get; set; }
        public bool GameSocketBound { get; set; }
        public bool Joinable { get; set; }
        public string? Error { get; set; }
    }
}
