/*
 * Turns an exception from a Dropbox call into a German user message, with separate texts for
 * sign-in failures, service refusals and network errors or cancellations; anything else shows its
 * own message.
 */
using System.Net.Http;
using Dropbox.Api;

namespace AuthCodeDesk.Services;

public static class DropboxErrors
{
    public static string Describe(Exception ex) => ex switch
    {
        OAuth2Exception => "Die Dropbox-Anmeldung ist fehlgeschlagen oder abgelaufen. Bitte Dropbox erneut verbinden.",
        DropboxException => "Dropbox hat die Anfrage abgelehnt: " + ex.Message,
        HttpRequestException or TaskCanceledException => "Dropbox ist nicht erreichbar. Bitte die Internetverbindung prüfen.",
        _ => ex.Message
    };
}
