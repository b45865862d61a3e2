// Stand-in for the sign-in part of the Dropbox SDK (package Dropbox.Api), which no registry here
// serves: it accepts any non-empty code and derives the account from the app key.
using System.Security.Cryptography;
using System.Text;

namespace Dropbox.Api;

public enum OAuthResponseType { Code, Token }

public enum TokenAccessType { Legacy, Online, Offline }

public sealed class OAuth2Exception(string message) : Exception(message);

public sealed class OAuth2Response(string refreshToken, string uid)
{
    public string RefreshToken { get; } = refreshToken;
    public string Uid { get; } = uid;
}

public sealed class PKCEOAuthFlow
{
    public Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, TokenAccessType tokenAccessType = TokenAccessType.Legacy) =>
        new($"https://www.dropbox.com/oauth2/authorize?response_type={oauthResponseType.ToString().ToLowerInvariant()}&client_id={Uri.EscapeDataString(clientId)}&token_access_type={tokenAccessType.ToString().ToLowerInvariant()}");

    public Task<OAuth2Response> ProcessCodeFlowAsync(string code, string appKey) =>
        string.IsNullOrWhiteSpace(code)
            ? throw new OAuth2Exception("invalid_grant")
            : Task.FromResult(new OAuth2Response("refresh-" + code, AccountId(appKey)));

    internal static string AccountId(string appKey) =>
        "dbid:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(appKey)))[..24];
}
