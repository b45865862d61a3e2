/*
 * Wraps the Windows user consent verifier to confirm the user's identity and reports the outcome
 * as a success flag plus a German message. VerifyAsync first checks that verification is
 * available, then prompts with the caller's message, and maps each non-success status to readable
 * text through the two describe helpers. Every failure, including thrown exceptions, comes back as
 * a result rather than an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Security.Credentials.UI;

namespace AuthCodeDesk.Services;

/// <summary>
/// Success is true only for a verified identity; Message is always set for display.
/// </summary>
public sealed record WindowsHelloResult(bool Success, string Message);

public static class WindowsHelloService
{
    public static async Task<WindowsHelloResult> VerifyAsync(string message)
    {
        try
        {
            var availability = await UserConsentVerifier.CheckAvailabilityAsync();
            // Returns before prompting, with the reason from DescribeAvailability, when
            // verification is not available.
            if (availability != UserConsentVerifierAvailability.Available)
            {
                return new WindowsHelloResult(false, DescribeAvailability(availability));
            }

            var result = await UserConsentVerifier.RequestVerificationAsync(message);
            return result == UserConsentVerificationResult.Verified
                ? new WindowsHelloResult(true, "Windows Hello hat die Identität bestätigt.")
                : new WindowsHelloResult(false, DescribeResult(result));
        }
        catch (Exception ex)
        {
            // Any exception, e.g. from the WinRT call, is turned into a failure carrying its
            // message.
            return new WindowsHelloResult(
                false,
                "Windows Hello konnte nicht verwendet werden: " + ex.Message);
        }
    }

    /// <summary>
    /// Available never reaches this switch; unlisted states fall to a generic not-available text.
    /// </summary>
    private static string DescribeAvailability(
        UserConsentVerifierAvailability value)
        => value switch
        {
            UserConsentVerifierAvailability.DeviceNotPresent
                => "Kein Windows-Hello-Gerät ist verfügbar.",
            UserConsentVerifierAvailability.NotConfiguredForUser
                => "Windows Hello ist für dieses Windows-Benutzerkonto nicht eingerichtet.",
            UserConsentVerifierAvailability.DisabledByPolicy
                => "Windows Hello ist durch eine Richtlinie deaktiviert.",
            UserConsentVerifierAvailability.DeviceBusy
                => "Windows Hello wird gerade von einer anderen Anwendung verwendet.",
            _ => "Windows Hello ist derzeit nicht verfügbar.",
        };

    /// <summary>
    /// Verified is handled by the caller, so only failure states map here; any other value gets a
    /// generic could-not-confirm text.
    /// </summary>
    private static string DescribeResult(UserConsentVerificationResult value)

        => value switch
        {
            UserConsentVerificationResult.Canceled
                => "Die Windows-Hello-Prüfung wurde abgebrochen.",
            UserConsentVerificationResult.DeviceNotPresent
                => "Kein Windows-Hello-Gerät ist verfügbar.",
            UserConsentVerificationResult.NotConfiguredForUser
                => "Windows Hello ist für dieses Windows-Benutzerkonto nicht eingerichtet.",
            UserConsentVerificationResult.DisabledByPolicy
                => "Windows Hello ist durch eine Richtlinie deaktiviert.",
            UserConsentVerificationResult.DeviceBusy
                => "Windows Hello wird gerade von einer anderen Anwendung verwendet.",
            UserConsentVerificationResult.RetriesExhausted
                => "Zu viele fehlgeschlagene Windows-Hello-Versuche.",
            _ => "Windows Hello konnte die Identität nicht bestätigen.",
        };
}
