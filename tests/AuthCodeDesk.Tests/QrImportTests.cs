/*
 * Feeds QR text into QrImportService.Import and checks what lands in a VaultData that starts empty
 * for each test. It covers plain otpauth TOTP links, migration payloads built byte by byte, and
 * inputs that must be refused. Import returns an outcome with success, message and batch fields,
 * and adds entries to the given vault under the group id passed.
 */
using AuthCodeDesk.Models;
using AuthCodeDesk.Services;

namespace AuthCodeDesk.Tests;

public sealed class QrImportTests
{
    private readonly VaultData _vault = new();

    [Fact]
    public void TotpUriBecomesAnEntryOnce()
    {
        const string uri = "otpauth://totp/ACME%20Co:jane@example.com?secret=JBFHX9CSUMMI2IFV&issuer=ACME%20Co&algorithm=SHA256&digits=8";

        // Importing the same link twice still succeeds but leaves one entry. The entry's id is
        // derived from the secret bytes.
        var first = QrImportService.Import(uri, _vault, "g1");
        var second = QrImportService.Import(uri, _vault, "g1");

        // A single link counts as a batch of one: size 1, index 0, id 0.
        Assert.Equal((true, 1, 0, 0L), (first.IsSuccessful, first.BatchSize, first.BatchIndex, first.BatchId));
        Assert.True(second.IsSuccessful);
        var entry = Assert.Single(_vault.Entries);
        Assert.Equal("48B5447BF293C9430FAA", Convert.ToHexString(Convert.FromBase64String(entry.SecretBase64)));
        Assert.Equal(OtpEntry.CreateStableId(Convert.FromBase64String(entry.SecretBase64)), entry.Id);
        // Percent-escapes in the label and issuer are decoded, and the algorithm and digits are
        // taken from the query.
        Assert.Equal(("ACME Co", "jane@example.com", "SHA256", 8, "g1"), (entry.Issuer, entry.AccountName, entry.Algorithm, entry.Digits, entry.GroupId));
    }

    [Fact]
    public void MigrationPayloadImportsAllEntriesWithItsBatchFields()
    {
        // Minimal protobuf writers: Bytes emits a length-delimited field (wire type 2) and Number
        // a varint field (wire type 0). Each writes the length or value as a single byte, so they
        // hold only for values below 128.
        static byte[] Bytes(int field, byte[] value) => [(byte)(field << 3 | 2), (byte)value.Length, .. value];
        static byte[] Number(int field, int value) => [(byte)(field << 3), (byte)value];
        // The assertions below show field 4 value 3 mapping to SHA512 and field 5 value 2 mapping
        // to 8 digits.
        byte[] first = [.. Bytes(1, [1, 2, 3, 4, 5]), .. Bytes(2, "jane@example.com"u8.ToArray()), .. Bytes(3, "ACME"u8.ToArray()),
            .. Number(4, 3), .. Number(5, 2), .. Number(6, 2)];
        // This entry has no issuer, algorithm or digits field, so the issuer is split off the name
        // at the colon, and SHA1 with 6 digits applies.
        byte[] second = [.. Bytes(1, [9, 8, 7]), .. Bytes(2, "Mail:joe"u8.ToArray()), .. Number(6, 2)];
        // The outer message carries both entries as repeated field 1, and fields 3, 4 and 5 become
        // BatchSize 3, BatchIndex 1 and BatchId 77.
        byte[] payload = [.. Bytes(1, first), .. Bytes(1, second), .. Number(2, 1), .. Number(3, 3), .. Number(4, 1), .. Number(5, 77)];

        var outcome = QrImportService.Import("otpauth-migration://offline?data=" + Uri.EscapeDataString(Convert.ToBase64String(payload)), _vault, "");

        Assert.Equal((true, 3, 1, 77L), (outcome.IsSuccessful, outcome.BatchSize, outcome.BatchIndex, outcome.BatchId));
        Assert.Equal(2, _vault.Entries.Count);
        Assert.Equal(("ACME", "jane@example.com", "SHA512", 8), (_vault.Entries[0].Issuer, _vault.Entries[0].AccountName, _vault.Entries[0].Algorithm, _vault.Entries[0].Digits));
        Assert.Equal(("Mail", "joe", "SHA1", 6), (_vault.Entries[1].Issuer, _vault.Entries[1].AccountName, _vault.Entries[1].Algorithm, _vault.Entries[1].Digits));
        Assert.Equal(Convert.ToBase64String([9, 8, 7]), _vault.Entries[1].SecretBase64);
    }

    [Theory]
    [InlineData("https://example.com")]
    [InlineData("otpauth://hotp/ACME:jane?secret=JBFHX9CSUMMI2IFV&counter=1")]
    [InlineData("otpauth://totp/ACME:jane?secret=JBRUF4RFHVWA9RB8")]
    [InlineData("otpauth://totp/ACME:jane?secret=JBFHX9CSUMMI2IFV&period=60")]
    public void TextThatIsNoUsableCodeIsRefused(string text)
    {
        // Each case must be refused with a message and leave the vault empty: a non-otpauth link,
        // an HOTP link, a secret containing '1', which is outside the Base32 alphabet, and a
        // 60-second period.
        var outcome = QrImportService.Import(text, _vault, "");

        Assert.False(outcome.IsSuccessful);
        Assert.NotEmpty(outcome.Message);
        Assert.Empty(_vault.Entries);
    }
}
