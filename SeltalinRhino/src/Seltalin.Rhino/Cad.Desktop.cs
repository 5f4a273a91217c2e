/*
 * Checks whether a TCP peer is a compatible CAD service by sending one health request and
 * validating the reply, and defines two small immutable endpoint holders. Both directions use the
 * same framing: a 4-byte big-endian length prefix followed by UTF-8 JSON. The reply must declare 1
 * to 16 KiB, report success, name the service "seltalin-cad" and give protocol version 1. The
 * caught failure types (I/O, socket, timeout, JSON and wrong value kind) become false instead of
 * propagating.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Seltalin.Desktop
{
    internal static class CadTransportProbe
    {
        /// <summary>
        /// The reply must carry exactly this protocol_version, or the probe reports not ready.
        /// </summary>
        internal const Int32 ProtocolVersion = 1;
        /// <summary>
        /// 16 KiB, so 16384 bytes; a larger declared reply length is refused before any buffer is
        /// allocated for it.
        /// </summary>
        private const Int32 MaximumProbeBytes = 16 * 1024;

        public static async Task<Boolean> IsReadyAsync(
          String host,
          Int32 port,
          TimeSpan? timeout = null)
        {
            try
            {
                // One token bounds the connect, both writes and both reads together, so the
                // default 2 seconds is a total budget, not a per-step one.
                using var deadline = new CancellationTokenSource(
                  timeout ?? TimeSpan.FromSeconds(2));
                using var client = new TcpClient { NoDelay = true };
                await client.ConnectAsync(host, port, deadline.Token);
                using var stream = client.GetStream();
                var request = Encoding.UTF8.GetBytes(
                  "{\"type\":\"cad_health\",\"params\":{}}");
                // Big-endian length prefix; the byte casts keep only the low 8 bits. The 33-byte
                // request gives 00 00 00 21.
                var header = new[]
                {
                    (Byte)(request.Length >> 24), (Byte)(request.Length >> 16),
                    (Byte)(request.Length >> 8), (Byte)request.Length
                };
                await stream.WriteAsync(header, deadline.Token);
                await stream.WriteAsync(request, deadline.Token);

                // The header array is reused as the receive buffer for the reply's 4-byte prefix.
                await ReadExactlyAsync(stream, header, deadline.Token);
                // Bytes 00 00 01 00 give 256; a first byte of 0x80 or more yields a negative
                // value, which the check below rejects.
                var length = (header[0] << 24) | (header[1] << 16)
                  | (header[2] << 8) | header[3];
                if (length <= 0 || length > MaximumProbeBytes)
                    return false;
                var response = new Byte[length];
                await ReadExactlyAsync(stream, response, deadline.Token);
                using var document = JsonDocument.Parse(response);
                var root = document.RootElement;
                // Any missing property short-circuits to false; a present property of the wrong
                // kind makes GetString or GetInt32 throw InvalidOperationException, which the
                // filter turns into false.
                return root.TryGetProperty("status", out var status)
                  && status.GetString() == "success"
                  && root.TryGetProperty("result", out var result)
                  && result.TryGetProperty("service", out var service)
                  && service.GetString() == "seltalin-cad"
                  && result.TryGetProperty("protocol_version", out var protocol)
                  && protocol.GetInt32() == ProtocolVersion;
            }
            catch (Exception error) when (
              error is IOException ||
              error is SocketException ||
              error is OperationCanceledException ||
              error is JsonException ||
              error is InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked, so this loops until the buffer is full; a
        /// zero read means the peer closed early, and EndOfStreamException is an IOException the
        /// caller maps to false.
        /// </summary>
        private static async Task ReadExactlyAsync(
          NetworkStream stream,
          Byte[] buffer,
          CancellationToken cancellationToken)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = await stream.ReadAsync(
                  buffer.AsMemory(offset, buffer.Length - offset),
                  cancellationToken);
                if (read == 0)
                    throw new EndOfStreamException();
                offset += read;
            }
        }
    }

    /// <summary>
    /// Immutable host and port pair.
    /// </summary>
    internal sealed class DesktopCadEndpoint
    {
        public DesktopCadEndpoint(String host, Int32 port)
        {
            Host = host;
            Port = port;
        }

        public String Host { get; }
        public Int32 Port { get; }
    }

    /// <summary>
    /// Immutable record of a UI URL, a warning text and two config paths, all set once in the
    /// constructor.
    /// </summary>
    internal sealed class DesktopUiEndpoint
    {
        public DesktopUiEndpoint(String url, String warning, String configPath, String explicitConfigPath)
        {
            Url = url;
            Warning = warning;
            ConfigPath = configPath;
            ExplicitConfigPath = explicitConfigPath;
        }

        public String Url { get; }
        public String Warning { get; }
        public String ConfigPath { get; }
        public String ExplicitConfigPath { get; }
    }
}
