/*
 * Launches and supervises a Python adapter process that connects back to the native transport on a
 * loopback port, making at most three launch attempts per supervision run. It hands out panel
 * URLs, the MCP URL and connection status by reading a JSON endpoint record that the adapter
 * writes to a per-host file. Each launch gets a fresh launch id. A record is accepted only when
 * its host instance id and launch id match the current process. The control token is generated
 * once per host, passed through the environment, and redacted from captured stderr. PanelUrl
 * returns null until Start has run, and Dispose cancels everything, kills the process tree and
 * deletes the endpoint file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Seltalin.Cad.Host.Rhino
{
    public sealed class AdapterProcessHost : IDisposable
    {
        /// <summary>
        /// Shared with the transport server; reset before every launch and on Dispose.
        /// </summary>
        private readonly Transport.NativeOwnership _ownership;
        private readonly int _nativePort;
        private readonly string _root;
        /// <summary>
        /// 32 random bytes as hex (64 characters), kept for the host's lifetime so every relaunch
        /// and every panel URL uses the same token.
        /// </summary>
        private readonly string _controlToken;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Process _process;
        /// <summary>
        /// Replaced under _startGate before each Process.Start; readers snapshot it together with
        /// _process to detect a relaunch that happened between their checks.
        /// </summary>
        private string _launchId;
        /// <summary>
        /// Passed as --port on each launch; PanelUrl overwrites it with the port found in the
        /// endpoint record, so later relaunches reuse that port.
        /// </summary>
        private int _httpPort;
        private Task _supervisor;
        private readonly object _startGate = new object();
        private readonly object _statusGate = new object();
        private readonly HttpClient _statusClient;
        /// <summary>
        /// In-flight status read shared by concurrent ConnectionStatus callers.
        /// </summary>
        private Task<string> _statusRead;
        public string Error { get; private set; }
        internal string StartupDiagnostic { get; private set; }
        public string EndpointFile { get; }
        public AdapterProcessHost(Transport.NativeOwnership ownership, int nativePort, int httpPort = 0)
        {
            _controlToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // No redirects, proxy or cookies, a 2 s connect timeout and one connection; no overall
            // timeout is set here, and reads are given _stop.Token instead.
            _statusClient = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                UseCookies = false,
                ConnectTimeout = TimeSpan.FromSeconds(2),
                MaxConnectionsPerServer = 1
            })
            { Timeout = Timeout.InfiniteTimeSpan };
            // 0 is accepted and passed through unchanged as --port; 1 to 65535 fixes the port.
            if (httpPort < 0 || httpPort > 65535) throw new ArgumentOutOfRangeException(nameof(httpPort));
            _ownership = ownership;
            _nativePort = nativePort;
            _httpPort = httpPort;
            _root = Path.GetDirectoryName(typeof(AdapterProcessHost).Assembly.Location);
            // One endpoint file per host instance, e.g. hosts\<HostInstanceId>.json under the
            // local application data folder.
            EndpointFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Seltalin", "rhino", "hosts", ownership.HostInstanceId + ".json");
        }
        /// <summary>
        /// Idempotent while a supervisor is running; a completed supervisor is replaced, so calling
        /// Start again begins a new round of up to three attempts. Does nothing after Dispose.
        /// </summary>
        public void Start()
        {
            lock (_startGate)
            {
                if (_stop.IsCancellationRequested) return;
                if (_supervisor == null || _supervisor.IsCompleted) _supervisor = Task.Run(Supervise);
            }
        }
        private async Task Supervise()
        {
            // A clean exit counts as an attempt too; each pass launches, waits for exit, records
            // Error, then pauses 1 s.
            for (int attempt = 0; attempt < 3 && !_stop.IsCancellationRequested; attempt++)
            {
                try
                {
                    string panelRoot = Path.Combine(_root, "frontends");
                    var info = CreateAdapterProcessStartInfo(_root);
                    info.ArgumentList.Add("-m");
                    info.ArgumentList.Add("seltalin_cad_api.server");
                    info.ArgumentList.Add("--port");
                    info.ArgumentList.Add(_httpPort.ToString());
                    info.ArgumentList.Add("--endpoint-file");
                    info.ArgumentList.Add(EndpointFile);
                    info.ArgumentList.Add("--panel-root");
                    info.ArgumentList.Add(panelRoot);
                    info.Environment["SELTALIN_CAD_HOST"] = "127.0.0.1";
                    info.Environment["SELTALIN_CAD_PORT"] = _nativePort.ToString();
                    info.Environment["SELTALIN_CAD_TIMEOUT"] = "210";
                    info.Environment["SELTALIN_CAD_TOKEN"] = _ownership.Token;
                    info.Environment["SELTALIN_HOST_INSTANCE_ID"] = _ownership.HostInstanceId;
                    info.Environment["SELTALIN_HOST_PID"] = Environment.ProcessId.ToString();
                    info.Environment["SELTALIN_CONTROL_TOKEN"] = _controlToken;
                    Process process;
                    // The stop check, new launch id, ownership reset and swap of _process happen
                    // under the same lock as Dispose, so a process cannot be started after Dispose
                    // has killed the previous one.
                    lock (_startGate)
                    {
                        if (_stop.IsCancellationRequested) return;
                        _launchId = Guid.NewGuid().ToString("N");
                        info.Environment["SELTALIN_ADAPTER_LAUNCH_ID"] = _launchId;
                        _ownership.Reset();
                        process = Process.Start(info);
                        // The previous process's redirected streams and handle are released only
                        // after the new process is in place.
                        _process?.StandardOutput.Dispose();
                        _process?.StandardError.Dispose();
                        _process?.Dispose();
                        _process = process;
                    }
                    // A null result is turned into an exception so it goes through the general
                    // catch and counts as a failed attempt.
                    if (process == null) throw new InvalidOperationException("The MCP adapter could not start.");
                    Error = null;
                    StartupDiagnostic = null;
                    // Linked so the readers can be cancelled on their own after exit while still
                    // stopping on Dispose.
                    using var outputStop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    // Both pipes are drained concurrently, since an unread redirected pipe can
                    // block the child once its buffer fills.
                    var stdout = DrainOutput(process.StandardOutput, outputStop.Token);
                    var stderr = DrainOutput(process.StandardError, outputStop.Token);
                    await process.WaitForExitAsync(_stop.Token);
                    try
                    {
                        // Gives the readers 1 s after exit to reach end of stream; on timeout they
                        // are cancelled, and cancellation by Dispose ends supervision through the
                        // outer catch.
                        await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(1), _stop.Token);
                    }
                    catch (TimeoutException)
                    {
                        outputStop.Cancel();
                    }
                    // Only the last 4096 characters of stderr are kept. Both secrets passed in the
                    // environment are replaced so neither appears in the diagnostic. If stderr has
                    // not finished, a fixed message is used instead.
                    StartupDiagnostic = (stderr.IsCompletedSuccessfully
                        ? stderr.Result
                        : "Startup output did not settle within its deadline.")
                        .Replace(_controlToken, "[redacted]")
                        .Replace(_ownership.Token, "[redacted]");
                    Error = $"The MCP adapter stopped (exit {process.ExitCode}). Reopen the panel to retry.";
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Dispose ends supervision without recording an error.
                    break;
                }
                catch (Exception exception)
                {
                    // Failures such as a missing runtime record the message, and the loop tries
                    // again.
                    Error = exception.Message;
                }
                if (_stop.IsCancellationRequested) break;
                try { await Task.Delay(1000, _stop.Token); }
                catch (OperationCanceledException) { break; }
            }
            // Covers runs that ended with no message recorded, such as a Dispose during a run
            // after Error was cleared.
            Error ??= "The MCP adapter stopped. Reopen Rhino to retry.";
        }
        /// <summary>
        /// Prefers the bundled python\python.exe under root, run with -I (isolated mode) and -B (no
        /// bytecode files). These options precede the -m added by Supervise, as the interpreter
        /// requires. Otherwise it reads the interpreter path from seltalin-adapter.json and points
        /// PYTHONPATH at adapter\src. A missing "python" value gives null, File.Exists returns
        /// false, and FileNotFoundException follows.
        /// </summary>
        internal static ProcessStartInfo CreateAdapterProcessStartInfo(string root)
        {
            root = Path.GetFullPath(root);
            var source = Path.Combine(root, "adapter", "src");
            if (!Directory.Exists(source)) throw new FileNotFoundException("The installed Python adapter source is incomplete. Reinstall Seltalin.");
            var packagedExecutable = Path.Combine(root, "python", "python.exe");
            if (File.Exists(packagedExecutable))
            {
                var packaged = CreateProcessStartInfo(packagedExecutable, root);
                packaged.ArgumentList.Add("-I");
                packaged.ArgumentList.Add("-B");
                return packaged;
            }
            var metadata = Path.Combine(root, "seltalin-adapter.json");
            if (!File.Exists(metadata)) throw new FileNotFoundException("The Python adapter runtime is missing. Reinstall the Seltalin package.");
            var python = JObject.Parse(File.ReadAllText(metadata)).Value<string>("python");
            if (!File.Exists(python)) throw new FileNotFoundException("The installed Python adapter runtime is incomplete. Reinstall Seltalin.");
            var info = CreateProcessStartInfo(python, root);
            info.Environment["PYTHONPATH"] = source;
            return info;
        }
        /// <summary>
        /// No shell, hidden window, working directory at root, both streams redirected. Inherited
        /// PYTHONHOME and PYTHONPATH are removed so the host's environment cannot redirect the
        /// interpreter; callers may set PYTHONPATH afterwards.
        /// </summary>
        internal static ProcessStartInfo CreateProcessStartInfo(string python, string root)
        {
            var info = new ProcessStartInfo(python)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = root,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.Environment.Remove("PYTHONHOME");
            info.Environment.Remove("PYTHONPATH");
            return info;
        }
        /// <summary>
        /// Reads to end of stream and keeps only the last 4096 characters. Example: with 4000 kept
        /// and 200 read, 104 are removed from the front and 200 appended, giving 4096.
        /// Cancellation, I/O errors and a disposed reader end the read and return what was
        /// collected.
        /// </summary>
        internal static async Task<string> DrainOutput(TextReader reader, CancellationToken stop)
        {
            var tail = new StringBuilder(4096);
            var buffer = new char[1024];
            try
            {
                int count;
                while ((count = await reader.ReadAsync(buffer.AsMemory(), stop).ConfigureAwait(false)) != 0)
                {
                    if (tail.Length + count > 4096) tail.Remove(0, tail.Length + count - 4096);
                    tail.Append(buffer, 0, count);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            return tail.ToString();
        }
        /// <summary>
        /// Returns null when disposed or never started. Otherwise it polls the endpoint file up to
        /// 100 times, 100 ms apart. It accepts only a record for this host and the current launch
        /// while the process runs. I/O, JSON and decoding errors from a half-written file are
        /// retried.
        /// </summary>
        public async Task<string> PanelUrl(string platform, string hermesUrl)
        {
            if (_stop.IsCancellationRequested || _supervisor == null) return null;
            for (int attempt = 0; attempt < 100 && !_stop.IsCancellationRequested; attempt++)
            {
                try
                {
                    if (File.Exists(EndpointFile))
                    {
                        var endpoint = ReadEndpoint(EndpointFile);
                        if (endpoint.Value<string>("host_instance_id") == _ownership.HostInstanceId &&
                            _process != null && !_process.HasExited && endpoint.Value<string>("adapter_launch_id") == _launchId)
                        {
                            // The trailing slash is trimmed so the paths appended by
                            // CreatePanelUrl are not doubled.
                            var address = AdapterConnectionStatus.ControlAddress(endpoint.Value<string>("control_url")).AbsoluteUri.TrimEnd('/');
                            _httpPort = new Uri(address).Port;
                            return CreatePanelUrl(address, platform, hermesUrl, _launchId, _controlToken);
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (JsonException)
                {
                }
                catch (DecoderFallbackException)
                {
                }
                await Task.Delay(100);
            }
            return null;
        }
        /// <summary>
        /// Opens read-only, letting others read or delete but not write while it is open. Files
        /// over 16 KiB are refused, and the stream is disposed before rethrowing so the handle is
        /// not leaked.
        /// </summary>
        internal static FileStream OpenEndpointFile(string path)
        {
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            try
            {
                if (stream.Length > 16 * 1024)
                    throw new InvalidDataException("The adapter endpoint record exceeds its bound.");
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Strict UTF-8 makes invalid bytes throw DecoderFallbackException. Encoding detection is
        /// off, so a leading BOM decodes as U+FEFF and is stripped by hand.
        /// </summary>
        internal static JObject ReadEndpoint(string path)
        {
            using var stream = OpenEndpointFile(path);
            using var reader = new StreamReader(stream, new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: false);
            var text = reader.ReadToEnd();
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            return JObject.Parse(text);
        }

        internal static string CreatePanelUrl(string address, string platform, string hermesUrl, string launchId, string controlToken)
        {
            var context = new JObject
            {
                ["control_url"] = address,
                ["control_token"] = controlToken,
                ["platform"] = platform,
                ["hermes_url"] = hermesUrl
            }.ToString(Formatting.None);
            return $"{address}/panel/{platform}/?launch={Uri.EscapeDataString(launchId)}#seltalin={Uri.EscapeDataString(context)}";
        }
        public Task<string> PublicMcpUrl() => Task.Run(() =>
        {
            try
            {
                var process = _process;
                var launchId = _launchId;
                if (_stop.IsCancellationRequested || process == null || process.HasExited || !File.Exists(EndpointFile))
                    return null;
                var endpoint = ReadEndpoint(EndpointFile);
                if (endpoint.Value<string>("host_instance_id") != _ownership.HostInstanceId ||
                    endpoint.Value<string>("adapter_launch_id") != launchId)
                    return null;
                var address = AdapterConnectionStatus.ControlAddress(endpoint.Value<string>("control_url"));
                var mcpUrl = new Uri(address, "mcp").AbsoluteUri;
                return !_stop.IsCancellationRequested && ReferenceEquals(process, _process) &&
                    launchId == _launchId && !process.HasExited && endpoint.Value<string>("mcp_url") == mcpUrl
                    ? mcpUrl : null;
            }
            catch (Exception)
            {
                return null;
            }
        });
        /// <summary>
        /// While a read is in flight, every caller shares its task; once it completes, the next
        /// call starts a fresh read.
        /// </summary>
        public Task<string> ConnectionStatus()
        {
            lock (_statusGate)
            {
                if (_stop.IsCancellationRequested) return Task.FromResult(AdapterConnectionStatus.Unavailable);
                return _statusRead = _statusRead == null || _statusRead.IsCompleted
                    ? Task.Run(ReadConnectionStatus)
                    : _statusRead;
            }
        }
        /// <summary>
        /// Reports Connecting while no process or endpoint exists yet but supervision runs without
        /// error. Exited processes, mismatched records and any exception give Unavailable. A status
        /// read from the adapter is discarded if the process or launch id changed during the await.
        /// </summary>
        private async Task<string> ReadConnectionStatus()
        {
            var process = _process;
            var launchId = _launchId;
            try
            {
                if (process == null || string.IsNullOrEmpty(launchId) || !File.Exists(EndpointFile))
                    return Error == null && _supervisor != null && !_supervisor.IsCompleted
                        ? AdapterConnectionStatus.Connecting : AdapterConnectionStatus.Unavailable;
                if (process.HasExited) return AdapterConnectionStatus.Unavailable;
                var endpoint = ReadEndpoint(EndpointFile);
                if (endpoint.Value<string>("host_instance_id") != _ownership.HostInstanceId ||
                    endpoint.Value<string>("adapter_launch_id") != launchId)
                    return AdapterConnectionStatus.Unavailable;
                var address = AdapterConnectionStatus.ControlAddress(endpoint.Value<string>("control_url"));
                var status = await AdapterConnectionStatus
                    .Read(_statusClient, address, _controlToken, _ownership.HostInstanceId, _stop.Token)
                    .ConfigureAwait(false);
                return !_stop.IsCancellationRequested && ReferenceEquals(process, _process) &&
                    launchId == _launchId && !process.HasExited
                    ? status : AdapterConnectionStatus.Unavailable;
            }
            catch (Exception)
            {
                return AdapterConnectionStatus.Unavailable;
            }
        }
        /// <summary>
        /// Runs under _startGate so teardown cannot interleave with a launch. It cancels first,
        /// then kills the whole process tree and waits up to 3 s. InvalidOperationException is
        /// ignored only once the process has exited; otherwise it propagates, and the stream,
        /// handle and file cleanup below it is skipped. Deleting the endpoint file ignores I/O
        /// errors.
        /// </summary>
        public void Dispose()
        {
            lock (_startGate)
            {
                _stop.Cancel();
                _ownership.Reset();
                _statusClient.Dispose();
                if (_process != null)
                {
                    try
                    {
                        if (!_process.HasExited) _process.Kill(true);
                        if (!_process.WaitForExit(3000)) throw new InvalidOperationException("The owned MCP adapter has not stopped.");
                    }
                    catch (InvalidOperationException) when (_process.HasExited) { }
                    _process.StandardOutput.Dispose();
                    _process.StandardError.Dispose();
                    _process.Dispose();
                    _process = null;
                }
                try { if (File.Exists(EndpointFile)) File.Delete(EndpointFile); }
                catch (IOException) { }
            }
        }
    }
}
