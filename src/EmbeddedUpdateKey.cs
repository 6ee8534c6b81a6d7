namespace VelteDor.Launcher;

/// <summary>
/// The update publisher's public key, built in so an install with no key file of its own can still
/// check what the update service sends.
/// </summary>
public static class EmbeddedUpdateKey
{
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvXNMfcIATCPFeD6734nq
+5mxhoE5j+TIpYM/Ux3jurQN0kLSpSdLlTFlOkCaVcrjOzT+MWqiaopU3TKHSfnw
RgTbNvCGdUU0v0q6wy1lPztqDgtQAv8vVVb+4soZgWa3CWKj4ZiMgiGkL94gtt6+
tqcfwt4QN9Cp7/yWwetEQI4dn1RtF8BAzbcD2fNnbQ+1Vn9UVHtZfozpymsPSqLA
qoUBBBB3fX2D/x2CAzt2laaK2yl/ZEZp8mrQkcGS2jT4YBoi1D1sfPxhjpGFLUXg
YTFPPk9B8fePiYyRyTijUj1nBZ3QtQMgeejaeC5XGJHghNdDFpzifgp0Ditx2Z8S
EQIDAQAB
-----END PUBLIC KEY-----
""";
}
