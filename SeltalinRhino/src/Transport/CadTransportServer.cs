using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Rhino;

using Seltalin.Cad.Api;

namespace Seltalin.Cad.Transport
{
    /// <summary>
    /// Length-prefixed JSON framing for the native TCP pipe. Each frame is a 4-byte
    /// big-endian unsigned length followed by that many UTF-8 JSON bytes, giving a
    /// precise message boundary on a persistent stream connection.
    /// </summary>
    internal static class CadFrameCodec
    {
        internal const int HeaderSize = 4;
        internal const int MaxFrameSize = 64 * 1024 * 1024; // 64 MiB

        /// <summary>
        /// Consumes one complete frame from the front of pending.
        /// Returns false while fewer than one full frame is buffered.
        /// </summary>
        internal static bool TryExtract(List<byte> pending, out string payloadJson)
        {
            payloadJson = null;
            if (pending.Count < HeaderSize)
            {
                return false;
            }

            // Big-endian decode: the header 00 00 01 00 gives 256. A first byte of 0x80 or more
            // makes the int negative, which the check below rejects along with zero and anything
            // over 64 MiB.
            int length = (pending[0] << 24) | (pending[1] << 16) | (pending[2] << 8) | pending[3];
            if (length <= 0 || length > MaxFrameSize)
            {
                // This throw escapes HandleClient's read loop and closes the connection, because
                // no later frame boundary can be located after a bad header.
                throw new InvalidOperationException($"Invalid frame length {length} (limit {MaxFrameSize} bytes).");
            }
            // A partial frame stays buffered, untouched, until later reads complete it.
            if (pending.Count < HeaderSize + length)
            {
                return false;
            }

            byte[] payload = pending.GetRange(HeaderSize, length).ToArray();
            payloadJson = Encoding.UTF8.GetString(payload);
            // Removing the header and payload together leaves any bytes of the next frame at the
            // front for the following call.
            pending.RemoveRange(0, HeaderSize + length);
            return true;
        }

        /// <summary>
        /// Writes one json value as a length-prefixed frame.
        /// Full stream write is guaranteed; an oversized payload raises.
        /// </summary>
        internal static void Write(NetworkStream stream, string json)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json);
            // Empty payloads are refused as well, matching the reader, which rejects a zero
            // length.
            if (payload.Length == 0 || payload.Length > MaxFrameSize)
            {
                throw new InvalidOperationException($"Response exceeds the {MaxFrameSize}-byte frame limit.");
            }

            byte[] framed = new byte[HeaderSize + payload.Length];
            // Example: a 300-byte payload gets the header 00 00 01 2C.
            framed[0] = (byte)((payload.Length >> 24) & 0xFF);
            framed[1] = (byte)((payload.Length >> 16) & 0xFF);
            framed[2] = (byte)((payload.Length >> 8) & 0xFF);
            framed[3] = (byte)(payload.Length & 0xFF);
            Buffer.BlockCopy(payload, 0, framed, HeaderSize, payload.Length);
            // Header and payload go out in one Write call on the blocking stream.
            stream.Write(framed, 0, framed.Length);
        }
    }

    /// <summary>
    /// Native TCP CAD transport server used by the Rhino Python backend.
    /// </summary>
    public sealed class CadTransportServer
    {
        /// <summary>
        /// Accepted connections beyond eight concurrent workers are closed at once.
        /// </summary>
        private const int MaxConcurrentClients = 8;
        /// <summary>
        /// This is 210 seconds for socket reads and writes. A client that stays silent longer makes
        /// Read throw, and its worker ends.
        /// </summary>
        private const int ClientIoTimeoutMilliseconds = 210000;
        private const int MaxErrorCharacters = 1000;
        private readonly string _host;
        private readonly int _port;
        private readonly CadCommandApi _api;
        private readonly NativeOwnership _ownership;
        private readonly object _stateLock = new object();
        private readonly SemaphoreSlim _clientSlots = new SemaphoreSlim(MaxConcurrentClients, MaxConcurrentClients);
        // Image Edit requests and command execution are bounded independently.
        private readonly SemaphoreSlim _imageEditSlots = new SemaphoreSlim(4, 4);
        /// <summary>
        /// Serialises every command type except cad_health and cad_set_active across all
        /// connections.
        /// </summary>
        private readonly SemaphoreSlim _executionSlot = new SemaphoreSlim(1, 1);
        private TcpListener _listener;
        private Thread _serverThread;
        /// <summary>
        /// Read and written only under _stateLock. The accept loop and the client workers poll it
        /// through IsRunning.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Returns the bound listener port, or 0 when not listening.
        /// </summary>
        public int Port => (_listener?.LocalEndpoint as IPEndPoint)?.Port ?? 0;

        /// <summary>
        /// Creates a new native transport server.
        /// </summary>
        /// <param name="api">Native command surface.</param>
        /// <param name="host">Listen host.</param>
        /// <param name="port">Listen port.</param>
        public CadTransportServer(CadCommandApi api, string host = "127.0.0.1", int port = 1999, NativeOwnership ownership = null)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _host = host;
            _port = port;
            // Without a supplied ownership object, the server creates its own with a fresh token
            // and host instance id.
            _ownership = ownership ?? new NativeOwnership();
        }

        /// <summary>
        /// Starts the native transport listener.
        /// </summary>
        /// <returns>True when started successfully.</returns>
        public bool Start()
        {
            lock (_stateLock)
            {
                // Setting _running under the lock before binding makes a concurrent second Start
                // return early instead of binding twice.
                if (_running)
                {
                    RhinoApp.WriteLine("Seltalin CAD tools are already running.");
                    return true;
                }

                _running = true;
            }

            try
            {
                // IPAddress.Parse throws for a host name rather than a literal address, and the
                // catch below turns that into a false return.
                _listener = new TcpListener(IPAddress.Parse(_host), _port);
                _listener.Start();

                _serverThread = new Thread(ServerLoop) { IsBackground = true };
                _serverThread.Start();

                RhinoApp.WriteLine("Seltalin CAD tools are ready.");
                return true;
            }
            catch (Exception)
            {
                RhinoApp.WriteLine("Seltalin CAD tools could not start. Reopen the Seltalin panel to retry.");
                // Stop clears _running and releases any partly created listener, so a later Start
                // can try again.
                Stop();
                return false;
            }
        }

        /// <summary>
        /// Stops the native transport listener.
        /// </summary>
        public void Stop()
        {
            lock (_stateLock)
            {
                // Cleared first, so the accept loop and client loops see shutdown when their
                // blocking calls fail.
                _running = false;
            }

            try
            {
                // Stopping the listener unblocks AcceptTcpClient with an exception that ServerLoop
                // treats as its exit signal.
                _listener?.Stop();
            }
            catch (Exception)
            {
            }

            _listener = null;

            if (_serverThread != null && _serverThread.IsAlive)
            {
                try
                {
                    // Waits at most one second. The thread is a background thread, so it cannot
                    // keep the process alive if it outlives the join.
                    _serverThread.Join(1000);
                }
                catch (Exception)
                {
                }
            }

            _serverThread = null;
        }

        /// <summary>
        /// Gets whether transport is currently running.
        /// </summary>
        /// <returns>True when accepting connections.</returns>
        public bool IsRunning()
        {
            lock (_stateLock)
            {
                return _running;
            }
        }

        private void ServerLoop()
        {
            while (IsRunning())
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    // Backpressure rather than unbounded detached client work.
                    if (!_clientSlots.Wait(0))
                    {
                        client.Close();
                        continue;
                    }
                    var worker = new Thread(() =>
                    {
                        try
                        {
                            HandleClient(client);
                        }
                        finally
                        {
                            // The slot is returned however HandleClient ends.
                            _clientSlots.Release();
                        }
                    })
                    {
                        IsBackground = true,
                    };
                    worker.Start();
                }
                catch (ObjectDisposedException)
                {
                    // The listener was stopped or disposed.
                    break;
                }
                catch (SocketException socketException) when (!IsRunning() || socketException.SocketErrorCode == SocketError.Interrupted)
                {
                    break;
                }
                catch (Exception)
                {
                    if (!IsRunning())
                    {
                        break;
                    }

                    // Any other accept failure while running is retried after half a second rather
                    // than in a tight loop.
                    Thread.Sleep(500);
                }
            }
        }

        private void HandleClient(TcpClient client)
        {
            var buffer = new byte[8192];
            // Bytes accumulate here across reads, because one Read may hold part of a frame or
            // several whole frames.
            var pending = new List<byte>();

            try
            {
                // NoDelay sends small response frames immediately instead of batching them.
                client.NoDelay = true;
                client.ReceiveTimeout = ClientIoTimeoutMilliseconds;
                client.SendTimeout = ClientIoTimeoutMilliseconds;
                var stream = client.GetStream();

                while (IsRunning())
                {
                    try
                    {
                        var n = stream.Read(buffer, 0, buffer.Length);
                        // Zero bytes means the peer has closed its side.
                        if (n == 0)
                        {
                            break;
                        }

                        for (var i = 0; i < n; i++)
                        {
                            pending.Add(buffer[i]);
                        }

                        // Frames are parsed and answered in order before the next read, so one
                        // connection never has two commands in flight.
                        while (CadFrameCodec.TryExtract(pending, out var payload))
                        {
                            try
                            {
                                var command = JObject.Parse(payload);
                                DispatchCommand(command, stream);
                            }
                            catch (JsonException parseError)
                            {
                                // Bad JSON in one frame gets an error reply but keeps the
                                // connection open. Only framing or socket errors end it.
                                WriteError(stream, "Invalid JSON in framed message: " + parseError.Message);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A read timeout, a socket error or an invalid frame length ends this
                        // client.
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    client.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private void DispatchCommand(JObject command, NetworkStream stream)
        {
            // Every frame is authenticated first. cad_set_active then updates the selection and
            // replies without taking the execution slot, so a selection change does not wait
            // behind a running command.
            var image = false;
            var serialized = false;
            try
            {
                var type = command.Value<string>("type");
                _ownership.Authenticate(command);
                if (type == "cad_set_active")
                {
                    var activation = _ownership.Select(command);
                    CadFrameCodec.Write(stream, new JObject
                    {
                        ["status"] = "success",
                        ["result"] = activation,
                    }.ToString(Formatting.None));
                    return;
                }
                // cad_health skips the single execution slot. Every other type waits for it with
                // no timeout.
                if (type != "cad_health")
                {
                    _executionSlot.Wait();
                    serialized = true;
                }
                // An image_edit slot is tried only after the execution slot is held. If all four
                // image slots are taken, the request fails at once instead of waiting.
                if (type == "image_edit")
                {
                    // Bound only this request kind.
                    image = _imageEditSlots.Wait(0);
                    if (!image)
                    {
                        throw new InvalidOperationException("Image Edit is busy. Wait for an active request to finish, then retry.");
                    }
                }
                // A missing or non-object params becomes an empty object.
                var parameters = command["params"] as JObject ?? new JObject();
                var requiresUiThread = _api.RequiresRhinoUiThread(type, parameters);
                JObject result = null;

                // The UI-thread path waits up to 45 seconds for the action to start. Once it has
                // started, it waits until the action finishes, and any exception the action threw
                // is rethrown here.
                if (requiresUiThread)
                {
                    OrderedDispatchGate.InvokeAndWait(action => RhinoApp.InvokeOnUiThread(action), () =>
                    {
                        result = ExecuteCommand(command);
                    }, OrderedDispatchGate.DefaultTimeoutMilliseconds);
                }
                else
                {
                    result = ExecuteCommand(command);
                }

                var response = new JObject
                {
                    ["status"] = "success",
                    ["result"] = result,
                };

                CadFrameCodec.Write(stream, response.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                // Any failure, including authentication, ownership, busy and timeout errors, is
                // sent back as an error frame carrying the exception message.
                WriteError(stream, ex.Message);
            }
            finally
            {
                // The flags ensure that only slots actually acquired are released, even when an
                // exception struck between the two acquisitions.
                if (image)
                {
                    _imageEditSlots.Release();
                }
                if (serialized)
                {
                    _executionSlot.Release();
                }
            }
        }

        private JObject ExecuteCommand(JObject command)
        {
            // Authenticates again and, outside the maintenance exemptions, requires the caller to
            // be the active connection at the current generation.
            _ownership.ValidateExecution(command);
            var type = command.Value<string>("type");
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ArgumentException("Native CAD command type is required.");
            }

            var parameters = command["params"] as JObject ?? new JObject();
            // Absent flags default to false.
            var includeDelta = command.Value<bool?>("include_delta") ?? false;
            var includeHealth = command.Value<bool?>("include_health") ?? false;
            return _api.Execute(type, parameters, includeDelta, includeHealth);
        }

        private static void WriteError(NetworkStream stream, string message)
        {
            try
            {
                // Example: a 1500-character message is cut to its first 1000 characters, and a
                // blank one becomes the generic text.
                var safeMessage = String.IsNullOrWhiteSpace(message)
                    ? "Native CAD command failed."
                    : message;
                if (safeMessage.Length > MaxErrorCharacters)
                {
                    safeMessage = safeMessage.Substring(0, MaxErrorCharacters);
                }

                var response = new JObject
                {
                    ["status"] = "error",
                    ["message"] = safeMessage,
                };

                CadFrameCodec.Write(stream, response.ToString(Formatting.None));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Per-process native authentication and active adapter selection.
    /// </summary>
    public sealed class NativeOwnership
    {
        private readonly object _gate = new object();
        private string _active;
        /// <summary>
        /// _active and _generation change only under _gate, and Reset returns them to no selection
        /// at generation 0.
        /// </summary>
        private long _generation;
        /// <summary>
        /// 32 hex digits, generated fresh for each instance.
        /// </summary>
        public string HostInstanceId { get; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// 32 random bytes rendered as 64 uppercase hex characters.
        /// </summary>
        public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        public void Reset()
        {
            lock (_gate)
            {
                _active = null;
                _generation = 0;
            }
        }
        public void Authenticate(JObject request)
        {
            var auth = request["auth"] as JObject;
            // A missing auth object or token compares as an empty string. That never matches the
            // 64-character token, because FixedTimeEquals returns false for unequal lengths.
            var supplied = auth?.Value<string>("token") ?? "";
            var suppliedBytes = Encoding.UTF8.GetBytes(supplied);
            var expectedBytes = Encoding.UTF8.GetBytes(Token);

            // FixedTimeEquals takes the same time wherever the bytes differ, and host_instance_id
            // must also match exactly.
            if (!CryptographicOperations.FixedTimeEquals(suppliedBytes, expectedBytes) ||
                auth?.Value<string>("host_instance_id") != HostInstanceId)
                throw new UnauthorizedAccessException("Native adapter authentication failed.");
        }
        public JObject Select(JObject request)
        {
            Authenticate(request);
            var parameters = request["params"] as JObject ?? new JObject();
            lock (_gate)
            {
                // Generations never go backward. With the current generation at 5, a request with
                // 4 throws, 5 is accepted again, and 6 advances.
                var generation = parameters.Value<long>("generation");
                if (generation < _generation)
                    throw new UnauthorizedAccessException("Stale native activation generation.");
                // Stored as given, even null or empty. In that case ValidateExecution then rejects
                // everything except the maintenance exemptions.
                _active = parameters.Value<string>("connection_id");
                _generation = generation;
                return new JObject
                {
                    ["generation"] = generation,
                    ["connection_id"] = _active,
                };
            }
        }
        public void ValidateExecution(JObject request)
        {
            Authenticate(request);
            var type = request.Value<string>("type");
            var auth = (JObject)request["auth"];
            // With purpose maintenance, the four health and listing types run without an active
            // selection.
            if (auth.Value<string>("purpose") == "maintenance" &&
                type is "cad_health" or "cad_list_actions" or "cad_list_resources" or "cad_list_prompts")
            {
                return;
            }
            lock (_gate)
            {
                // Otherwise the request's connection_id and generation must both equal the stored
                // selection. A request with no generation compares null against a long and fails.
                if (string.IsNullOrEmpty(_active) || auth.Value<string>("connection_id") != _active || auth.Value<long?>("generation") != _generation)
                    throw new UnauthorizedAccessException("agent_not_active: Select this connection in the Seltalin panel.");
            }
        }
    }

    /// <summary>
    /// FIFO bridge from native worker threads to Rhino's UI thread that waits
    /// for the posted action to complete or time out.
    /// </summary>
    internal static class OrderedDispatchGate
    {
        internal const int DefaultTimeoutMilliseconds = 45000;

        /// <summary>
        /// post must queue the callback to another thread. The caller then blocks until the action
        /// finishes, times out before it starts, or rethrows the action's exception.
        /// </summary>
        public static void InvokeAndWait(Action<Action> post, Action action, int timeoutMilliseconds = DefaultTimeoutMilliseconds)
        {
            if (post == null)
            {
                throw new ArgumentNullException(nameof(post));
            }
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            if (timeoutMilliseconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
            }

            using var completed = new ManualResetEventSlim(false);
            Exception failure = null;
            // 0 Waiting, 1 Running, 2 TimedOut, 3 Completed. If the timeout loses the
            // race to a UI callback that already started, wait for it to finish.
            var state = 0;
            post(() =>
            {
                // Only the move from Waiting to Running lets the action run. If the waiter has
                // already marked TimedOut, the callback just signals and returns.
                if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
                {
                    completed.Set();
                    return;
                }

                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The exception is captured rather than thrown, so it surfaces on the waiting
                    // thread instead of the UI thread.
                    failure = ex;
                }
                finally
                {
                    // The state write happens before Set, so the waiter sees Completed together
                    // with any captured failure.
                    Volatile.Write(ref state, 3);
                    completed.Set();
                }
            });
            if (!completed.Wait(timeoutMilliseconds))
            {
                // Winning the swap from Waiting to TimedOut guarantees the action will never run,
                // so reporting a timeout is consistent.
                if (Interlocked.CompareExchange(ref state, 2, 0) == 0)
                {
                    throw new TimeoutException(
                        $"Rhino UI dispatch queue exceeded {timeoutMilliseconds} ms.");
                }

                // The callback is already running; keep waiting for it to complete.
                completed.Wait();
            }
            if (failure != null)
            {
                // Rethrows on the caller's thread with the original stack trace preserved.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
    }
}
