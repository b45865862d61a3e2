using System.Text;
using System.Web;
using AuthCodeDesk.Models;

namespace AuthCodeDesk.Services;

/// <summary>
/// Imports scanned QR texts: otpauth://totp URIs and the otpauth-migration export of authenticator
/// apps, a protobuf payload that may be split over several codes (a batch).
/// </summary>
public static class QrImportService
{
    public static QrImportOutcome Import(string text, VaultData vault, string groupId)
    {
        try
        {
            if (text.StartsWith("otpauth-migration://", StringComparison.OrdinalIgnoreCase))
            {
                return ImportMigration(text, vault, groupId);
            }
            if (text.StartsWith("otpauth://hotp/", StringComparison.OrdinalIgnoreCase))
            {
                return Failed("Zählerbasierte Codes (HOTP) werden nicht unterstützt.");
            }
            if (!text.StartsWith("otpauth://totp/", StringComparison.OrdinalIgnoreCase))
            {
                return Failed("Der QR-Code enthält keinen Authenticator-Code.");
            }
            var uri = new Uri(text);
            var query = HttpUtility.ParseQueryString(uri.Query);
            // A missing period passes as the default; any value other than the exact text "30" is
            // refused.
            if (query["period"] is { } period && period != "30")
            {
                return Failed("Nur Codes mit 30 Sekunden Gültigkeit werden unterstützt.");
            }
            // SHA1 and 6 digits are the defaults when the parameters are absent; a non-numeric
            // digits value throws and lands in the catch below.
            var added = Add(vault, Base32(query["secret"] ?? string.Empty), query["issuer"] ?? string.Empty,
                Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')), (query["algorithm"] ?? "SHA1").ToUpperInvariant(),
                int.Parse(query["digits"] ?? "6"), groupId);
            return new QrImportOutcome(added ? "Der Authcode wurde übernommen." : "Dieser Authcode ist bereits vorhanden.", true, 1, 0, 0);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            // Malformed input anywhere below ends here, such as bad Base64 or Base32, a truncated
            // protobuf read past the array end, or a value Add rejects.
            return Failed("Der QR-Code konnte nicht gelesen werden.");
        }
    }

    private static QrImportOutcome Failed(string message) => new(message, false, 1, 0, 0);

    private static QrImportOutcome ImportMigration(string text, VaultData vault, string groupId)
    {
        var data = HttpUtility.ParseQueryString(new Uri(text).Query)["data"] ?? string.Empty;
        // The query parser turns an unescaped '+' of the Base64 text into a space.
        var payload = ReadMessage(Convert.FromBase64String(data.Replace(' ', '+')));
        int added = 0, total = 0;
        foreach (var parameters in payload.Where(f => f.Field == 1).Select(f => ReadMessage(f.Bytes)))
        {
            // When a field repeats, the last one wins; an absent field gives the tuple default,
            // Value 0 and null Bytes, which Text turns into an empty string.
            long Number(int field) => parameters.LastOrDefault(f => f.Field == field).Value;
            string Text(int field) => Encoding.UTF8.GetString(parameters.LastOrDefault(f => f.Field == field).Bytes ?? []);
            // Type 1 is HOTP, algorithm 4 is MD5: neither has a time-based code here.
            if (Number(6) == 1 || Number(4) == 4)
            {
                continue;
            }
            total++;
            var algorithm = Number(4) switch { 2 => "SHA256", 3 => "SHA512", _ => "SHA1" };
            var secret = parameters.LastOrDefault(f => f.Field == 1).Bytes ?? [];
            // Field 3 goes in as issuer and field 2 as label; a digit-count value of 2 means eight
            // digits, anything else six.
            if (Add(vault, secret, Text(3), Text(2), algorithm, Number(5) == 2 ? 8 : 6, groupId))
            {
                added++;
            }
        }
        // Size is at least 1, so an export without batch fields reads as a batch of one; index and
        // id are 0 when absent.
        int size = (int)Math.Max(1, payload.LastOrDefault(f => f.Field == 3).Value);
        int index = (int)payload.LastOrDefault(f => f.Field == 4).Value;
        long id = payload.LastOrDefault(f => f.Field == 5).Value;
        return total == 0
            ? new QrImportOutcome("Der Export enthält keine zeitbasierten Codes.", false, size, index, id)
            : new QrImportOutcome($"{added} von {total} Authcodes übernommen.", true, size, index, id);
    }

    private static bool Add(VaultData vault, byte[] secret, string issuer, string label, string algorithm, int digits, string groupId)
    {
        if (secret.Length == 0 || algorithm is not ("SHA1" or "SHA256" or "SHA512") || digits is < 6 or > 8)
        {
            throw new FormatException();
        }
        // A label "Issuer:account" names the issuer when no issuer parameter does.
        var parts = label.Split(':', 2);
        // Example: label "Shop:user1" without issuer gives issuer "Shop" and account "user1"; with
        // an issuer set, only the account part is kept.
        if (parts.Length == 2)
        {
            issuer = issuer.Length > 0 ? issuer : parts[0].Trim();
            label = parts[1].Trim();
        }
        // Duplicates are found by an id computed from the secret alone, so the same secret under
        // another issuer or label is still skipped.
        var id = OtpEntry.CreateStableId(secret);
        if (vault.Entries.Any(e => e.Id == id))
        {
            return false;
        }
        vault.Entries.Add(new OtpEntry
        {
            Id = id,
            Issuer = issuer,
            AccountName = label,
            SecretBase64 = Convert.ToBase64String(secret),
            Algorithm = algorithm,
            Digits = digits,
            GroupId = groupId
        });
        return true;
    }

    private static byte[] Base32(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in text.ToUpperInvariant().Replace(" ", string.Empty).TrimEnd('='))
        {
            var value = alphabet.IndexOf(ch);
            if (value < 0)
            {
                throw new FormatException();
            }
            // Bits gather in buffer five at a time and a byte is emitted once eight are present;
            // e.g. "MY" gives 10 bits, byte 0x66 and two leftover bits that are dropped. Older
            // bits shifting out of the int do no harm, as the byte cast keeps only the low eight.
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
            }
        }
        return [.. bytes];
    }

    /// <summary>
    /// The fields of one protobuf message: numbers for varints, bytes for length-delimited fields.
    /// </summary>
    private static List<(int Field, long Value, byte[] Bytes)> ReadMessage(byte[] data)
    {
        var fields = new List<(int Field, long Value, byte[] Bytes)>();
        for (var position = 0; position < data.Length;)
        {
            var key = ReadVarint(data, ref position);
            // The key holds the field number above its low three bits, which give the wire type: 0
            // varint, 2 length-delimited, 1 and 5 fixed 64- and 32-bit values that are skipped;
            // any other type throws.
            var field = (int)(key >> 3);
            switch (key & 7)
            {
                case 0:
                    fields.Add((field, ReadVarint(data, ref position), []));
                    break;
                case 2:
                    var length = (int)ReadVarint(data, ref position);
                    // The range slice throws when the length runs past the end, which Import
                    // reports as an unreadable code.
                    fields.Add((field, 0, data[position..(position + length)]));
                    position += length;
                    break;
                case 1:
                    position += 8;
                    break;
                case 5:
                    position += 4;
                    break;
                default:
                    throw new FormatException();
            }
        }
        return fields;
    }

    private static long ReadVarint(byte[] data, ref int position)
    {
        long value = 0;
        // Seven-bit groups, least significant first, with the high bit set on every byte but the
        // last; e.g. 0xAC 0x02 give 44 + (2 << 7) = 300.
        for (var shift = 0; ; shift += 7)
        {
            var b = data[position++];
            value |= (long)(b & 0x7F) << shift;
            if (b < 0x80)
            {
                return value;
            }
        }
    }
}
