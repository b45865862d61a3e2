using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AuthCodeDesk.Services;

/// <summary>
/// Time-based one-time passwords after RFC 6238 with 30-second steps.
/// </summary>
public static class TotpService
{
    private const int StepSeconds = 30;

    public static int RemainingSeconds => StepSeconds - (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % StepSeconds);

    public static string Generate(byte[] secret, string algorithm, int digits) =>
        Generate(secret, algorithm, digits, DateTimeOffset.UtcNow);

    internal static string Generate(byte[] secret, string algorithm, int digits, DateTimeOffset time)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, time.ToUnixTimeSeconds() / StepSeconds);
        var hash = algorithm.ToUpperInvariant() switch
        {
            "SHA1" => HMACSHA1.HashData(secret, counter),
            "SHA256" => HMACSHA256.HashData(secret, counter),
            "SHA512" => HMACSHA512.HashData(secret, counter),
            _ => throw new NotSupportedException("Unbekannter Algorithmus: " + algorithm)
        };
        // Dynamic truncation: the low nibble of the last byte picks four bytes, without the sign bit.
        var binary = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0F)) & 0x7FFFFFFF;
        return (binary % (long)Math.Pow(10, digits)).ToString().PadLeft(digits, '0');
    }
}
