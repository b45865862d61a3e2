/*
 * Bindable password record with name, URL, credentials and note, whose title and masked password
 * are derived on read. CustomTitle, GroupId and IsPasswordVisible raise change notifications;
 * RefreshMetadata re-announces Title and DisplayPassword after other fields change. Visibility and
 * derived values are JsonIgnore, so only stored fields are serialized.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace AuthCodeDesk.Models;

public sealed class PasswordEntry : INotifyPropertyChanged
{
    private string _groupId = string.Empty;
    private string _customTitle = string.Empty;
    private bool _isPasswordVisible;

    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string GroupId
    {
        get => _groupId;
        set
        {
            if (_groupId == (value ?? string.Empty))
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

    [JsonIgnore]
    public string Title
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CustomTitle))
            {
                return CustomTitle;
            }

            if (!string.IsNullOrWhiteSpace(Name))
            {
                return Name;
            }

            return Uri.TryCreate(Url, UriKind.Absolute, out var uri)
                ? uri.Host
                : Url;
        }
    }

    /// <summary>
    /// Not serialized, so every loaded entry starts hidden.
    /// </summary>
    [JsonIgnore]
    public bool IsPasswordVisible
    {
        get => _isPasswordVisible;
        set
        {
            if (_isPasswordVisible == value)
            {
                return;
            }

            _isPasswordVisible = value;
            OnPropertyChanged(nameof(IsPasswordVisible));
            OnPropertyChanged(nameof(DisplayPassword));
        }
    }

    /// <summary>
    /// The mask has a fixed length, so it does not reveal how long the password is.
    /// </summary>
    [JsonIgnore]
    public string DisplayPassword
        => IsPasswordVisible ? Password : "••••••••••";

    /// <summary>
    /// Trims and lowercases both parts before joining with a newline and hashing, so " Example.com
    /// " with "Bob" and "example.com" with "bob" share an id; the result is 32 uppercase hex
    /// characters from the first 16 hash bytes.
    /// </summary>
    public static string CreateStableId(string url, string username)
    {
        var text = url.Trim().ToLowerInvariant()
            + "\n"
            + username.Trim().ToLowerInvariant();

        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16));
    }

    public void RefreshMetadata()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(DisplayPassword));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
