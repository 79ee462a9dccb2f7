/*
 * Asks a streaming server for the current listener count of one encoder target.
 * GetListenerCountAsync takes the Shoutcast path when ServerType matches that name
 * case-insensitively, and the Icecast path otherwise. Each path swallows its errors and returns
 * null when no count can be read. Icecast reads the JSON status page and matches a source by mount
 * point. Shoutcast tries an XML stats page for a source ID and then a comma-separated page. Counts
 * are clamped to zero or above.
 */
using System.Net.Http;
using System.Text.Json;
using System.Xml.Linq;
using Encoder.Models;

namespace Encoder.Services;

public sealed class ListenerCountService
{
    /// <summary>
    /// Four-second timeout per request. Each Shoutcast candidate gets its own request and timeout.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(4)
    };

    public async Task<int?> GetListenerCountAsync(EncoderTarget target, CancellationToken cancellationToken = default)
    {
        // An empty host or a non-positive port returns null without making any request.
        if (string.IsNullOrWhiteSpace(target.Host) || target.Port <= 0)
        {
            return null;
        }

        return string.Equals(target.ServerType, "Shoutcast", StringComparison.OrdinalIgnoreCase)
            ? await TryGetShoutcastListenersAsync(target, cancellationToken)
            : await TryGetIcecastListenersAsync(target, cancellationToken);
    }

    private async Task<int?> TryGetIcecastListenersAsync(EncoderTarget target, CancellationToken cancellationToken)
    {
        try
        {
            var uri = new UriBuilder("http", target.Host.Trim(), target.Port, "/status-json.xsl").Uri;
            using var response = await _httpClient.GetAsync(uri, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            // Expects icestats.source. When either property is absent there is nothing to match,
            // so the result is null.
            if (!json.RootElement.TryGetProperty("icestats", out var icestats) ||
                !icestats.TryGetProperty("source", out var source))
            {
                return null;
            }

            var normalizedMount = NormalizeMount(target.MountOrStreamId);

            // Icecast reports several sources as an array and a single source as an object, so
            // both shapes are handled. With an array the first matching entry wins.
            if (source.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in source.EnumerateArray())
                {
                    if (SourceMatches(item, normalizedMount))
                    {
                        return ReadListeners(item);
                    }
                }
            }
            else if (source.ValueKind == JsonValueKind.Object)
            {
                return SourceMatches(source, normalizedMount) ? ReadListeners(source) : null;
            }
        }
        catch
        {
        }

        // Reached after any error, when no source matches, or when source is neither an array nor
        // an object.
        return null;
    }

    private async Task<int?> TryGetShoutcastListenersAsync(EncoderTarget target, CancellationToken cancellationToken)
    {
        var sourceId = ParseSourceId(target.MountOrStreamId);
        // Tried in order. The first candidate that yields a number wins, and an error on one
        // candidate falls through to the next.
        var candidates = new[]
        {
            $"/stats?sid={sourceId}",
            "/7.html"
        };

        foreach (var path in candidates)
        {
            try
            {
                // Resolved against the host's root so that the "?sid=" of the path stays a query.
                var uri = new Uri(new UriBuilder("http", target.Host.Trim(), target.Port).Uri, path);
                // GetStringAsync throws on a non-success status, which the catch treats as a
                // failed candidate.
                var body = await _httpClient.GetStringAsync(uri, cancellationToken);

                if (path.StartsWith("/stats", StringComparison.OrdinalIgnoreCase))
                {
                    var doc = XDocument.Parse(body);
                    // Searches every element for CURRENTLISTENERS by local name, ignoring
                    // namespace and case.
                    var element = doc.Descendants().FirstOrDefault(item => string.Equals(item.Name.LocalName, "CURRENTLISTENERS", StringComparison.OrdinalIgnoreCase));
                    if (int.TryParse(element?.Value, out var listeners))
                    {
                        return Math.Max(0, listeners);
                    }
                }
                else
                {
                    var parts = body.Split(',');
                    // Keeps only the digits of the first comma-separated field, so a body starting
                    // with "12,1,..." gives 12. A field with no digits fails to parse.
                    if (parts.Length > 0 && int.TryParse(new string(parts[0].Where(char.IsDigit).ToArray()), out var current))
                    {
                        return Math.Max(0, current);
                    }
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Matches when listenurl contains the mount, such as a listen URL ending in /live, or when
    /// server_name contains the mount without its leading slash. Both checks are case-insensitive
    /// substring tests.
    /// </summary>
    private static bool SourceMatches(JsonElement source, string mount)
    {
        if (source.TryGetProperty("listenurl", out var listenUrl) &&
            listenUrl.GetString()?.Contains(mount, StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        if (source.TryGetProperty("server_name", out var serverName) &&
            serverName.GetString()?.Contains(mount.TrimStart('/'), StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        return false;
    }

    private static int? ReadListeners(JsonElement source)
    {
        // A missing or non-integer listeners field gives null rather than zero.
        if (source.TryGetProperty("listeners", out var listeners) && listeners.TryGetInt32(out var value))
        {
            return Math.Max(0, value);
        }

        return null;
    }

    private static string NormalizeMount(string mount)
    {
        // An empty mount defaults to "/live". Otherwise the mount is trimmed and given a leading
        // slash, so "radio" becomes "/radio".
        var normalized = string.IsNullOrWhiteSpace(mount) ? "/live" : mount.Trim();
        return normalized.StartsWith('/') ? normalized : "/" + normalized;
    }

    private static int ParseSourceId(string mountOrStreamId)
    {
        var digits = new string((mountOrStreamId ?? string.Empty).Where(char.IsDigit).ToArray());
        // All digits are concatenated, so "a1b2" gives 12. No digits, zero or an overflow gives 1,
        // so "" or "sid0" gives 1.
        return int.TryParse(digits, out var sourceId) && sourceId > 0 ? sourceId : 1;
    }
}
