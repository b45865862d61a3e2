/*
 * Bindable one-time-password entry that stores a Base64 secret, algorithm and digit count, and
 * derives title, subtitle and current code on read through TotpService. Only GroupId and
 * CustomTitle raise change notifications when set. Callers refresh the computed code properties
 * with RefreshCode or RefreshMetadata, which raise PropertyChanged so bound views re-read them.
 * Derived properties are JsonIgnore, so only stored fields are serialized.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using AuthCodeDesk.Services;

namespace AuthCodeDesk.Models;

public sealed class OtpEntry : INotifyPropertyChanged
{
    private string _groupId = string.Empty;
    private string _customTitle = string.Empty;

    public string Id { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string SecretBase64 { get; set; } = string.Empty;
    public string Algorithm { get; set; } = "SHA1";
    public int Digits { get; set; } = 6;
    public string GroupId
    {
        get => _groupId;
        set
        {
            if (_groupId == value)
            {
                return;
            }

            _groupId = value ?? string.Empty;
            OnPropertyChanged(nameof(GroupId));
        }
    }

    public string CustomTitle
    {
        get => _customTitle;
        set
        {
            if (_customTitle == (value ?? string.Empty))
            {
                return;
            }

            _customTitle = value ?? string.Empty;
            OnPropertyChanged(nameof(CustomTitle));
            OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// Falls back from CustomTitle to Issuer, then AccountName; whitespace-only values count as
    /// empty.
    /// </summary>
    [JsonIgnore]
    public string Title
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CustomTitle))
            {
                return CustomTitle;
            }

            return string.IsNullOrWhiteSpace(Issuer)
                ? AccountName
                : Issuer;
        }
    }

    /// <summary>
    /// Shows the account only when an issuer exists and differs from it ignoring case, so Issuer
    /// "Mail" with account "mail" gives an empty subtitle.
    /// </summary>
    [JsonIgnore]
    public string Subtitle
    {
        get
        {
            return !string.IsNullOrWhiteSpace(Issuer) &&
                   !string.Equals(Issuer, AccountName, StringComparison.OrdinalIgnoreCase)
                   ? AccountName
                   : string.Empty;
        }
    }

    /// <summary>
    /// Decodes the secret on every read; a malformed SecretBase64 makes Convert.FromBase64String
    /// throw FormatException.
    /// </summary>
    [JsonIgnore]
    public string CurrentCode
        => TotpService.Generate(
            Convert.FromBase64String(SecretBase64),
            Algorithm,
            Digits);

    /// <summary>
    /// Splits six-digit codes for readability, e.g. "123456" becomes "123 456"; other lengths pass
    /// through unchanged.
    /// </summary>
    [JsonIgnore]
    public string DisplayCode
    {
        get
        {
            var code = CurrentCode;
            return code.Length == 6
                ? code[..3] + " " + code[3..]
                : code;
        }
    }

    [JsonIgnore]
    public int RemainingSeconds
        => TotpService.RemainingSeconds;

    /// <summary>
    /// Keeps the first 16 bytes of the SHA-256 of the secret, giving 32 uppercase hex characters,
    /// so the same secret maps to the same id.
    /// </summary>
    public static string CreateStableId(byte[] secret)
        => Convert.ToHexString(SHA256.HashData(secret).AsSpan(0, 16));

    public void RefreshCode()
    {
        OnPropertyChanged(nameof(CurrentCode));
        OnPropertyChanged(nameof(DisplayCode));
        OnPropertyChanged(nameof(RemainingSeconds));
    }

    public void RefreshMetadata()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        RefreshCode();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
