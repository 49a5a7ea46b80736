using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeDor.Obs
{
    /// <summary>
    /// Client for OBS Studio's obs-websocket 5 server: the Hello / Identify / Identified handshake
    /// (with the protocol's SHA-256 challenge when OBS asks for a password), requests matched to
    /// their responses by id, and the events OBS pushes. Dispose closes the connection; a later
    /// ConnectAsync opens a new one.
    /// </summary>
    public sealed class ObsWebSocketClient : IDisposable
    {
        /// <summary>Every event category, plus the input volume meters, which OBS leaves out of
        /// "all" because they arrive every 50 ms.</summary>
        private const int EventSubscriptions = 0x7FF | (1 << 16);

        /// <summary>Close code obs-websocket uses for a wrong or missing password.</summary>
        private const int AuthenticationFailed = 4009;

        /// <summary>Handed to handlers of events that carry no data, so they can still probe
        /// properties.</summary>
        private static readonly JsonElement NoData = JsonDocument.Parse("{}").RootElement;

        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement?>> _pending = new();
        private ClientWebSocket? _ws;
        private CancellationTokenSource? _cts;

        /// <summary>True once OBS has identified this client, until the connection ends.</summary>
        public bool IsConnected => _ws?.State == WebSocketState.Open;

        public event Action? Connected;
        /// <summary>A failed connect or a dropped connection, with the reason in words. Not raised
        /// by Dispose.</summary>
        public event Action<string>? Disconnected;
        /// <summary>An OBS event: its eventType and eventData.</summary>
        public event Action<string, JsonElement>? ObsEvent;

        public async Task<bool> ConnectAsync(string host, int port, string password, int timeoutMs)
        {
            Close();
            var ws = new ClientWebSocket();
            ws.Options.AddSubProtocol("obswebsocket.json");
            using var timeout = new CancellationTokenSource(timeoutMs);
            string where = $"{host}:{port}";
            try
            {
                await ws.ConnectAsync(new Uri($"ws://{where}"), timeout.Token);
                using var hello = await ReceiveAsync(ws, timeout.Token);
                if (hello is null || Op(hello) != 0)
                    throw new WebSocketException("no Hello from the server");
                var identify = new Dictionary<string, object> { ["rpcVersion"] = 1, ["eventSubscriptions"] = EventSubscriptions };
                if (hello.RootElement.GetProperty("d").TryGetProperty("authentication", out var auth))
                    identify["authentication"] = Authentication(password,
                        auth.GetProperty("salt").GetString() ?? "", auth.GetProperty("challenge").GetString() ?? "");
                await SendAsync(ws, 1, identify, timeout.Token);
                using var identified = await ReceiveAsync(ws, timeout.Token);
                if (identified is null || Op(identified) != 2)
                    throw new WebSocketException((int?)ws.CloseStatus == AuthenticationFailed
                        ? "OBS refused the password (Tools > WebSocket Server Settings > Show Connect Info)"
                        : "OBS ended the handshake: " + (ws.CloseStatusDescription ?? "no reason given"));
            }
            catch (Exception ex)
            {
                ws.Dispose();
                Disconnected?.Invoke(timeout.IsCancellationRequested
                    ? $"OBS did not answer at {where} within {timeoutMs} ms"
                    : $"Could not connect to OBS at {where}: {ex.Message}");
                return false;
            }

            var cts = new CancellationTokenSource();
            _ws = ws;
            _cts = cts;
            _ = Task.Run(() => ReceiveLoopAsync(ws, cts.Token));
            Connected?.Invoke();
            return true;
        }

        /// <summary>
        /// Sends one request and returns OBS's whole RequestResponse data (requestStatus and, when
        /// there is one, responseData). Null when not connected, on timeout or when the connection
        /// drops; never throws.
        /// </summary>
        public async Task<JsonElement?> RequestAsync(string type, object? data = null, int timeoutMs = 5000)
        {
            var ws = _ws;
            if (ws is null || ws.State != WebSocketState.Open) return null;
            string id = Guid.NewGuid().ToString("N");
            var reply = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = reply;
            try
            {
                var d = new Dictionary<string, object> { ["requestType"] = type, ["requestId"] = id };
                if (data is not null) d["requestData"] = data;
                await SendAsync(ws, 6, d, CancellationToken.None);
                return await reply.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
            }
            catch { return null; }
            finally { _pending.TryRemove(id, out _); }
        }

        public void Dispose() => Close();

        private void Close()
        {
            var ws = Interlocked.Exchange(ref _ws, null);
            Interlocked.Exchange(ref _cts, null)?.Cancel();
            ws?.Dispose();
            FailPending();
        }

        private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
        {
            string reason;
            try
            {
                while (true)
                {
                    using var msg = await ReceiveAsync(ws, ct);
                    if (msg is null)
                    {
                        reason = "OBS closed the connection" + (string.IsNullOrEmpty(ws.CloseStatusDescription)
                            ? "" : ": " + ws.CloseStatusDescription);
                        break;
                    }
                    Dispatch(msg);
                }
            }
            catch (Exception ex) { reason = "Lost the connection to OBS: " + ex.Message; }
            // Dispose cancels the token: that end was asked for, so it is not reported.
            if (ct.IsCancellationRequested) return;
            Interlocked.CompareExchange(ref _ws, null, ws);
            ws.Dispose();
            FailPending();
            Disconnected?.Invoke(reason);
        }

        private void Dispatch(JsonDocument msg)
        {
            var d = msg.RootElement.GetProperty("d");
            switch (Op(msg))
            {
                case 5:
                    ObsEvent?.Invoke(d.GetProperty("eventType").GetString() ?? "",
                        d.TryGetProperty("eventData", out var data) ? data.Clone() : NoData);
                    break;
                case 7:
                    if (_pending.TryRemove(d.GetProperty("requestId").GetString() ?? "", out var reply))
                        reply.TrySetResult(d.Clone());
                    break;
            }
        }

        private void FailPending()
        {
            foreach (var id in _pending.Keys)
                if (_pending.TryRemove(id, out var reply)) reply.TrySetResult(null);
        }

        /// <summary>secret = base64(sha256(password + salt)); answer = base64(sha256(secret + challenge)).</summary>
        private static string Authentication(string password, string salt, string challenge)
        {
            string secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
        }

        private static int Op(JsonDocument msg) => msg.RootElement.GetProperty("op").GetInt32();

        private async Task SendAsync(ClientWebSocket ws, int op, object d, CancellationToken ct)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { op, d });
            await _sendLock.WaitAsync(ct);
            try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
            finally { _sendLock.Release(); }
        }

        /// <summary>The next whole message, or null when the server closes the connection.</summary>
        private static async Task<JsonDocument?> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) break;
            }
            message.Position = 0;
            return JsonDocument.Parse(message);
        }
    }
}
