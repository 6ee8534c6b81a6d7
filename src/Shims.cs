using System.Reflection;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore.Storage;

namespace VelteDor.Launcher;

/// <summary>Which DPI mode Application.SetHighDpiMode asks for; net48 has no such API.</summary>
public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}

/// <summary>
/// The few newer-.NET members the launcher calls that neither net48 nor Polyfill supply.
/// </summary>
internal static class Shims
{
    extension(Environment)
    {
        /// <summary>
        /// The launcher's own exe. Mono answers Polyfill's version with its own binary, so the
        /// entry assembly's location is used; a domain with no entry assembly gets the process's.
        /// </summary>
        public static string? ProcessPath =>
            Assembly.GetEntryAssembly()?.Location is { Length: > 0 } location
                ? location
                : System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(Application)
    {
        /// <summary>net48 takes its DPI awareness from the app manifest; there is nothing to set at run time.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's folder browser always shows its description inside the dialog.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(IDbContextTransaction transaction)
    {
        public void CreateSavepoint(string name) => Savepoint(transaction, "SAVEPOINT " + name);

        public void RollbackToSavepoint(string name) => Savepoint(transaction, "ROLLBACK TO SAVEPOINT " + name);
    }

    private static void Savepoint(IDbContextTransaction transaction, string sql)
    {
        var inner = transaction.GetDbTransaction();
        using var command = inner.Connection!.CreateCommand();
        command.Transaction = inner;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    extension(RSA rsa)
    {
        /// <summary>Imports a "PUBLIC KEY" (SubjectPublicKeyInfo) or "RSA PUBLIC KEY" (PKCS#1) PEM.</summary>
        public void ImportFromPem(string pem)
        {
            var match = System.Text.RegularExpressions.Regex.Match(pem,
                "-----BEGIN (RSA )?PUBLIC KEY-----(.*?)-----END (RSA )?PUBLIC KEY-----",
                System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!match.Success)
                throw new ArgumentException("No PEM-encoded public key was found.", nameof(pem));
            var der = Convert.FromBase64String(match.Groups[2].Value);
            var reader = new DerReader(der);
            if (!match.Groups[1].Success)
            {
                // SubjectPublicKeyInfo: SEQUENCE { AlgorithmIdentifier, BIT STRING { RSAPublicKey } }
                reader = reader.Sequence();
                reader.Skip();
                var bits = reader.Read(0x03);
                reader = new DerReader(bits.Skip(1).ToArray());
            }
            var key = reader.Sequence();
            rsa.ImportParameters(new RSAParameters { Modulus = key.Integer(), Exponent = key.Integer() });
        }
    }

    /// <summary>Just enough DER to walk an RSA public key.</summary>
    private sealed class DerReader(byte[] data)
    {
        private int _at;

        public DerReader Sequence() => new(Read(0x30));

        public void Skip() => Read(data[_at]);

        public byte[] Integer()
        {
            var value = Read(0x02);
            // A leading zero only keeps the integer positive; RSAParameters wants the bare magnitude.
            return value.Length > 1 && value[0] == 0 ? value.Skip(1).ToArray() : value;
        }

        public byte[] Read(byte tag)
        {
            if (data[_at++] != tag)
                throw new CryptographicException("The public key is not in the expected format.");
            int length = data[_at++];
            if (length > 0x7F)
            {
                var count = length & 0x7F;
                length = 0;
                for (var i = 0; i < count; i++)
                    length = length << 8 | data[_at++];
            }
            var value = data.Skip(_at).Take(length).ToArray();
            _at += length;
            return value;
        }
    }
}
