/*
 * Runs JSON-RPC over an output stream and a line reader. A background thread reads each line,
 * parses it into a frame, and either completes the matching pending request or raises
 * EventReceived for notifications and agent-initiated requests. The _gate lock guards the waiter
 * table, the id counter and the closed flag, while a separate semaphore keeps whole lines from
 * interleaving on write. Once closed by EOF, a read or write failure, or Dispose, every pending
 * request fails with TransportClosedException and a single Disconnected event is raised.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalvaBex.Protocol;

/// <summary>
/// Line-delimited JSON-RPC 2.0 over a pair of text streams (jz-agent's stdio). Requests block on
/// a matching response (bounded by <c>timeoutSeconds</c>); notifications and server requests are
/// surfaced through <see cref="EventReceived"/> on the reader thread.
///
/// Wire framing: `\n`-terminated UTF-8 lines on stdin/stdout.
/// </summary>
public sealed class JsonRpcTransport : IDisposable
{
    private readonly Stream _stdin;
    private readonly TextReader _stdout;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Pending requests keyed by the string key of their numeric id; the method name is kept
    /// alongside the completion source.
    /// </summary>
    private readonly Dictionary<string, (TaskCompletionSource<JsonNode?> Tcs, string Method)> _waiters = new();
    private long _nextId = 1;
    private bool _closed;
    private readonly Thread _reader;

    public event Action<TransportEvent>? EventReceived;

    public JsonRpcTransport(Stream stdin, TextReader stdout)
    {
        _stdin = stdin;
        _stdout = stdout;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "jz-rpc-reader" };
        _reader.Start();
    }

    public bool IsClosed { get { lock (_gate) return _closed; } }

    public async Task<JsonNode?> SendRequestAsync(string method, JsonNode? parameters = null, double timeoutSeconds = 15.0)
    {
        long idNum;
        // Continuations run asynchronously so the reader thread, which calls TrySetResult, is not
        // held up running the caller's code.
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_closed) throw new TransportClosedException();
            idNum = _nextId++;
            // The waiter is registered before the line is written, so a response that arrives
            // immediately still finds it.
            _waiters[RpcRequestId.FromInt(idNum).Key] = (tcs, method);
        }

        var payload = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = idNum,
            ["method"] = method,
            ["params"] = parameters ?? new JsonObject(),
        };
        try { await WriteLineAsync(payload).ConfigureAwait(false); }
        catch
        {
            // A failed write would otherwise leave a waiter that no response or timeout could ever
            // remove.
            lock (_gate) _waiters.Remove(RpcRequestId.FromInt(idNum).Key);
            throw;
        }

        // The timeout starts only after the line is flushed; with the default of 15 it fires 15
        // seconds after the write.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        using var reg = cts.Token.Register(() =>
        {
            bool removed;
            // Only the side that removes the waiter completes the task, so a response taken by the
            // reader just before the timeout wins and no exception is set.
            lock (_gate) removed = _waiters.Remove(RpcRequestId.FromInt(idNum).Key);
            if (removed) tcs.TrySetException(new TransportTimeoutException(method));
        });
        return await tcs.Task.ConfigureAwait(false);
    }

    public Task SendNotificationAsync(string method, JsonNode? parameters = null)
    {
        var payload = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        // Unlike requests, which always send a params object, notifications leave params out when
        // it is null.
        if (parameters is not null) payload["params"] = parameters;
        return WriteLineAsync(payload);
    }

    /// <summary>Answer an agent → host request (approval / elicitation).</summary>
    public Task SendServerResponseAsync(RpcRequestId id, JsonNode? result)
        => WriteLineAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id.ToNode(),
            ["result"] = result ?? new JsonObject(),
        });

    /// <summary>Answer an agent → host request with a JSON-RPC error.</summary>
    public Task SendServerErrorAsync(RpcRequestId id, string message, int code = -32600)
        => WriteLineAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id.ToNode(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        });

    private async Task WriteLineAsync(JsonNode payload)
    {
        // Checked before waiting on the semaphore, so a closed transport fails at once.
        if (IsClosed) throw new TransportClosedException();
        var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString() + "\n");
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await _stdin.WriteAsync(bytes).ConfigureAwait(false);
            await _stdin.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // Any write failure closes the whole transport, failing all pending requests, not only
            // this one.
            MarkClosed();
            throw new TransportClosedException();
        }
        finally { _writeLock.Release(); }
    }

    // MARK: - Reader thread

    private void ReadLoop()
    {
        try
        {
            while (true)
            {
                var line = _stdout.ReadLine();
                if (line is null) break; // EOF
                // Blank lines are skipped; lines that parse to null are dropped without an error.
                if (line.Length == 0) continue;
                var frame = IncomingRpcFrame.Parse(line);
                if (frame is not null) Handle(frame);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        // Reached on EOF or a caught read error, so the reader thread always marks the transport
        // closed as it ends.
        MarkClosed();
    }

    private void Handle(IncomingRpcFrame frame)
    {
        switch (frame)
        {
            case IncomingRpcFrame.Response resp:
                TakeWaiter(resp.Id.Key)?.TrySetResult(resp.Result);
                break;
            case IncomingRpcFrame.ErrorResponse e:
                // Error responses without an id cannot be matched to a request and are ignored.
                if (e.Id is { } id)
                    TakeWaiter(id.Key)?.TrySetException(new RpcErrorException(e.Code, e.Message, null));
                break;
            case IncomingRpcFrame.ServerRequest req:
                // Handlers run on the reader thread, so a slow handler delays reading later lines,
                // including responses.
                EventReceived?.Invoke(new TransportEvent.ServerRequest(req.Id, req.Method, req.Params));
                break;
            case IncomingRpcFrame.Notification n:
                EventReceived?.Invoke(new TransportEvent.Notification(n.Method, n.Params));
                break;
        }
    }

    private TaskCompletionSource<JsonNode?>? TakeWaiter(string key)
    {
        lock (_gate)
            return _waiters.Remove(key, out var w) ? w.Tcs : null;
    }

    private void MarkClosed()
    {
        List<TaskCompletionSource<JsonNode?>> toFail;
        lock (_gate)
        {
            // Makes closing idempotent, so waiters are failed once and Disconnected is raised
            // once.
            if (_closed) return;
            _closed = true;
            toFail = _waiters.Values.Select(w => w.Tcs).ToList();
            _waiters.Clear();
        }
        // The waiters are failed and the event raised outside the lock, so handlers that call back
        // into the transport do not deadlock on _gate.
        foreach (var tcs in toFail) tcs.TrySetException(new TransportClosedException());
        EventReceived?.Invoke(new TransportEvent.Disconnected());
    }

    public void Dispose()
    {
        try { _stdin.Dispose(); } catch (IOException) { }
        MarkClosed();
    }
}
