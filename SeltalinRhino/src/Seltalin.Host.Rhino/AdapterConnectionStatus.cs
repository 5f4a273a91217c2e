/*
 * Fetches a connection status document from a local control endpoint, checks it, and turns it into
 * one line of panel text. ControlAddress validates the endpoint. Read sends a token-bearing GET
 * under a three-second deadline and a 256 KiB cap. Render then verifies the JSON's identity and
 * shape and composes the text as "prefix · agent". Any deviation throws InvalidDataException
 * rather than producing partial text.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;

namespace Seltalin.Cad.Host.Rhino
{
    /// <summary>
    /// Validation-only state for the native-owned connection bridge.
    /// </summary>
    static class AdapterConnectionStatus
    {
        /// <summary>
        /// Preset texts in the same "prefix · agent" shape that Render returns.
        /// </summary>
        internal const string Unavailable = "MCP unavailable · No active agent";
        internal const string Connecting = "Connecting to MCP… · No active agent";

        /// <summary>
        /// Cap on the status body of 262,144 bytes, enforced both from Content-Length and while
        /// streaming.
        /// </summary>
        const int MaximumResponseBytes = 256 * 1024;
        internal static Uri ControlAddress(string address)
        {
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttp || uri.Host != "127.0.0.1" || uri.Port < 1 ||
                uri.AbsolutePath != "/" || uri.UserInfo.Length != 0 || uri.Query.Length != 0 ||
                uri.Fragment.Length != 0)
                throw new System.IO.InvalidDataException("Invalid native-owned status endpoint.");
            return uri;
        }

        internal static async Task<string> Read(
            HttpClient client, Uri address, string credential, string hostInstanceId, System.Threading.CancellationToken cancellation)
        {
            // The linked source cancels on the caller's token or after 3 seconds, whichever comes
            // first, and covers the send, the header wait and every body read.
            using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            // Validated again here, so an endpoint that ControlAddress would reject never reaches
            // the request.
            address = ControlAddress(address.AbsoluteUri);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(address, "control/status"));
            request.Headers.Add("X-Seltalin-Control-Token", credential);
            // Live status must never be served from a cache.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
            // ResponseHeadersRead returns once the headers arrive, so the size checks below apply
            // before the body is buffered.
            using var response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length compares as false, which leaves the streaming check alone
            // to enforce the cap.
            if (response.Content.Headers.ContentLength > MaximumResponseBytes)
                throw new System.IO.InvalidDataException("Connection status exceeds its bound.");
            using var body = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var bytes = new System.IO.MemoryStream();
            var buffer = new byte[4096];
            int count;
            while ((count = await body.ReadAsync(buffer.AsMemory(0, buffer.Length), deadline.Token)
                .ConfigureAwait(false)) != 0)
            {
                // Checked before each write, so a body of exactly 262,144 bytes is accepted and
                // one byte more throws.
                if (bytes.Length + count > MaximumResponseBytes)
                    throw new System.IO.InvalidDataException("Connection status exceeds its bound.");
                bytes.Write(buffer, 0, count);
            }
            // The decoder emits no BOM and throws on invalid UTF-8, so malformed bytes fail
            // instead of becoming replacement characters.
            var status = JObject.Parse(new System.Text.UTF8Encoding(false, true).GetString(bytes.ToArray()));
            return Render(status, hostInstanceId);
        }

        internal static string Render(JObject status, string hostInstanceId)
        {
            JArray rows = null;
            // rows is assigned inside the condition only after all earlier checks pass, and
            // short-circuiting guarantees it is non-null whenever the whole expression is false.
            // The document must carry protocol_version as the integer 1, platform rhino, the
            // caller's host instance id, a boolean backend_ready and at most 128 connection rows.
            var malformedAuthoritativeStatus =
                status["protocol_version"] is null ||
                status["protocol_version"].Type != JTokenType.Integer ||
                status.Value<int>("protocol_version") != 1 ||
                status.Value<string>("platform") != "rhino" ||
                status.Value<string>("host_instance_id") != hostInstanceId ||
                status["backend_ready"] is null ||
                status["backend_ready"].Type != JTokenType.Boolean ||
                (rows = status["connections"] as JArray) is null || rows.Count > 128;
            var state = status.Value<string>("state");
            if (malformedAuthoritativeStatus ||
                state is not ("ready" or "idle" or "switching"))
                throw new System.IO.InvalidDataException("Connection status identity or shape changed.");
            // active_connection_id must be present. An explicit null is allowed and renders as no
            // active agent.
            var activeToken = status["active_connection_id"];
            if (activeToken is null || activeToken.Type is not (JTokenType.String or JTokenType.Null))
                throw new System.IO.InvalidDataException("Connection status has no valid active agent.");
            // Ordinal keys make ids case-sensitive, and TryAdd below rejects a duplicate
            // connection_id.
            var names = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var token in rows)
            {
                if (token is not JObject row ||
                    row["connection_id"] is not { Type: JTokenType.String } ||
                    row["display_name"] is not { Type: JTokenType.String })
                    throw new System.IO.InvalidDataException("Connection status has an invalid agent.");
                var connection = row.Value<string>("connection_id");
                var displayName = row.Value<string>("display_name");
                // Ids must be 1 to 128 characters and names at most 512. An empty display name is
                // accepted but is never shown as the active agent.
                if (string.IsNullOrEmpty(connection) || connection.Length > 128 ||
                    displayName.Length > 512 ||
                    !names.TryAdd(connection, displayName))
                    throw new System.IO.InvalidDataException("Connection status agent exceeds its bound.");
                foreach (var ch in displayName)
                {
                    if (char.IsControl(ch))
                        throw new System.IO.InvalidDataException("Connection status agent contains control characters.");
                }
            }
            // switching takes precedence over backend_ready. For example, state switching with
            // backend_ready true still yields "Switching agent…".
            var prefix = state == "switching" ? "Switching agent…"
                : status.Value<bool>("backend_ready") ? "MCP ready"
                : "CAD backend unavailable";
            // Example: active_connection_id a1 with a row {a1, Agent A} and backend_ready true
            // gives "MCP ready · Agent A". An id that matches no row gives "MCP ready · No active
            // agent".
            var active = activeToken.Type == JTokenType.String &&
                names.TryGetValue(activeToken.Value<string>(), out var name) && name.Length != 0
                ? name : "No active agent";
            return $"{prefix} · {active}";
        }
    }
}
