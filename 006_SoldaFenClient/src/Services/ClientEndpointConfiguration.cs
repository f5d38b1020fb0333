/*
 * Picks the client's API base address from an explicit URL, else from ApiBaseUrl in the first
 * client-settings.json found, else from a loopback default, then validates the result as an
 * absolute Uri.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SoldaFen.Client.Services;

public static class ClientEndpointConfiguration
{
    public static Uri Resolve(string? environmentUrl, string applicationDirectory)
    {
        var value = environmentUrl;
        if (string.IsNullOrWhiteSpace(value))
        {
            // The executable's folder is tried before applicationDirectory, and the first settings
            // file that exists ends the search even if its value is blank.
            foreach (var baseDirectory in new[] { Path.GetDirectoryName(Environment.ProcessPath), applicationDirectory })
            {
                if (string.IsNullOrWhiteSpace(baseDirectory))
                {
                    continue;
                }

                var settings = Path.Combine(baseDirectory, "client-settings.json");
                if (!File.Exists(settings))
                {
                    continue;
                }

                using var document = JsonDocument.Parse(File.ReadAllText(settings));
                // A missing property throws; a JSON null or blank falls through to the default.
                value = document.RootElement.GetProperty("ApiBaseUrl").GetString();
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(value)) value = "http://127.0.0.1:5293/";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && (!uri.IsLoopback || uri.Scheme != Uri.UriSchemeHttp)
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || !uri.AbsolutePath.EndsWith('/'))
            throw new InvalidOperationException("API address must be HTTPS with a trailing slash. HTTP is allowed only for local trials.");
        return uri;
    }
}
