/*
 * Runs a loopback HTTP endpoint through which a test client checks page readiness and runs code
 * inside the page. Every request must carry the token header while the driver is enabled. GET
 * /ready reports whether the page has sent TestReady. POST /eval posts a TestEval message under a
 * fresh id and waits for the TestResult carrying that id. Pending evaluations wait in _calls keyed
 * by id, and either the page reply, a timeout or Dispose resolves them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Features;

/// <summary>Accepts loopback-only, token-authenticated test requests and evaluates them in the page.</summary>
sealed class TestDriver : IMessageHandler, IStartable, IDisposable
{
    /// <summary>Creates a driver for a runtime-created page channel.</summary>
    public TestDriver(Services.PageChannel page, TestDriverOptions options)
    {
        _page = page;
        _options = options;
    }

    /// <summary>Registers readiness and completion handlers.</summary>
    public void Register(MessageRouter router)
    {
        // Nothing here clears _ready, so /ready keeps answering OK once the page has reported
        // ready.
        router.On<FromPage.TestReady>(_ => _ready = true);
        router.On<FromPage.TestResult>(m =>
        {
            // A reply whose id has already timed out, or was never issued, finds no entry and is
            // dropped.
            if (_calls.TryRemove(m.Id, out var completion)) completion.TrySetResult(m);
        });
    }

    /// <summary>Starts the HTTP endpoint when enabled.</summary>
    public void Start()
    {
        // A second call keeps the first server, and a disabled driver never listens.
        if (_server != null || !_options.Enabled) return;
        _server = new LoopbackHttp(_options.Port, HandleAsync);
        _server.Start();
    }

    /// <summary>Handles the small private test protocol.</summary>
    internal async Task<LoopbackResponse> HandleAsync(LoopbackRequest request)
    {
        // The token check comes before routing, so a caller without the token gets 403 even on
        // unknown paths; the header is looked up by its lowercase name.
        if (!Authorized(request.Headers.GetValueOrDefault(TokenHeader.ToLowerInvariant())))
            return LoopbackResponse.Status(System.Net.HttpStatusCode.Forbidden);
        if (request.Method == GetMethod && request.Path == ReadyPath)
            return LoopbackResponse.Status(_ready ? System.Net.HttpStatusCode.OK : System.Net.HttpStatusCode.ServiceUnavailable);
        if (request.Method != PostMethod || request.Path != EvalPath) return LoopbackResponse.Status(System.Net.HttpStatusCode.NotFound);
        TestEvalRequest? body;
        try
        {
            body = JsonSerializer.Deserialize<TestEvalRequest>(request.Body, Services.PageChannel.Json);
        }
        catch (JsonException) { return LoopbackResponse.Status(System.Net.HttpStatusCode.BadRequest); }
        // Missing code or a timeout of zero or less is rejected; an omitted TimeoutMs takes the
        // record's 30000 ms default.
        if (body?.Code == null || body.TimeoutMs <= 0) return LoopbackResponse.Status(System.Net.HttpStatusCode.BadRequest);
        // Timeouts still return 200, with the failure message inside the JSON result.
        var result = await EvaluateAsync(body).ConfigureAwait(false);
        return new(System.Net.HttpStatusCode.OK, JsonSerializer.Serialize(result, Services.PageChannel.Json));
    }

    /// <summary>Checks the private token.</summary>
    internal bool Authorized(string? token) => _options.Enabled && token == _options.Token;

    /// <summary>Whether the page finished registering its handlers.</summary>
    internal bool Ready => _ready;

    /// <summary>Evaluates one request in the page and waits for its reply.</summary>
    internal async Task<FromPage.TestResult> EvaluateAsync(TestEvalRequest request)
    {
        if (!_options.Enabled) throw new InvalidOperationException("The test driver is disabled.");
        var id = Guid.NewGuid().ToString();
        // Asynchronous continuations keep this awaiting method from resuming inline inside the
        // router's TrySetResult call.
        var completion = new TaskCompletionSource<FromPage.TestResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is stored before posting, so even an immediate reply finds it.
        _calls[id] = completion;
        try
        {
            _page.Post(new ToPage.TestEval(id, request.Code));
            // If no reply arrives in time, WaitAsync throws TimeoutException, and the finally
            // block removes the id either way.
            return await completion.Task.WaitAsync(TimeSpan.FromMilliseconds(request.TimeoutMs)).ConfigureAwait(false);
        }
        catch (TimeoutException) { return new(id, null, "The test evaluation timed out."); }
        finally { _calls.TryRemove(id, out _); }
    }

    /// <summary>Stops the endpoint and abandons tests that can no longer finish.</summary>
    public void Dispose()
    {
        _server?.Dispose();
        // Still-waiting callers get a result with a null value and this message instead of
        // hanging.
        foreach (var (id, completion) in _calls)
            completion.TrySetResult(new(id, null, "The test driver stopped."));
        _calls.Clear();
    }

    /// <summary>The JSON shape accepted by <c>POST /eval</c>.</summary>
    internal sealed record TestEvalRequest(string? Code = null, int TimeoutMs = DefaultTimeoutMs);

    internal const string TokenHeader = "X-Braneto-Test-Token";
    const string ReadyPath = "/ready";
    const string EvalPath = "/eval";
    const string GetMethod = "GET";
    const string PostMethod = "POST";
    const int DefaultTimeoutMs = 30000;
    readonly Services.PageChannel _page;
    readonly TestDriverOptions _options;
    LoopbackHttp? _server;
    readonly ConcurrentDictionary<string, TaskCompletionSource<FromPage.TestResult>> _calls = new();
    volatile bool _ready;
}
