/*
 * Serves HTTP on the loopback address, one request per connection. Start begins an accept loop
 * that hands each client to ServeAsync without awaiting it, so connections are served side by
 * side. ServeAsync reads the head byte by byte, then a body sized by Content-Length, and passes
 * the parsed request to the caller's handler. It writes back a JSON response marked Connection:
 * close and disposes the client. A truncated head, a bad start line or an oversized body gets 400
 * instead.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Braneto.Desktop.Features;

/// <summary>
/// A one-shot HTTP/1.1 speaker on loopback: one request, one response, close.
/// </summary>
internal sealed class LoopbackHttp : IDisposable
{
  private const int MaxHeaderBytes = 16 * 1024;    // small caps on what a caller can make us buffer
  private const int MaxBodyBytes = 16 * 1024 * 1024;
  private const string ContentLength = "content-length";

  private static readonly byte[] EndOfHead = "\r\n\r\n"u8.ToArray();
  private static readonly Encoding Latin1 = Encoding.Latin1;

  private readonly TcpListener _listener;
  private readonly Func<LoopbackRequest, Task<LoopbackResponse>> _handle;
  private readonly CancellationTokenSource _stop = new();

  public LoopbackHttp(int port, Func<LoopbackRequest, Task<LoopbackResponse>> handle)
  {
    _listener = new TcpListener(IPAddress.Loopback, port);
    _handle = handle;
  }

  public void Start()
  {
    _listener.Start();
    _ = AcceptAsync();
  }

  private async Task AcceptAsync()
  {
    try
    {
      while (!_stop.IsCancellationRequested)
      {
        var client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
        _ = ServeAsync(client);
      }
    }
    catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
  }

  private async Task ServeAsync(TcpClient client)
  {
    using (client)
    {
      var stream = client.GetStream();
      try
      {
        var request = await ReadAsync(stream).ConfigureAwait(false);
        var response = request is null ? LoopbackResponse.Status(HttpStatusCode.BadRequest)
                                       : await _handle(request).ConfigureAwait(false);
        await WriteAsync(stream, response).ConfigureAwait(false);
      }
      catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
    }
  }

  private static async Task<LoopbackRequest> ReadAsync(NetworkStream stream)
  {
    // Read the head byte by byte until the blank line; this is not the hot path,
    // and it avoids buffer-straddling state.
    var head = new MemoryStream();
    var one = new byte[1];
    // Reading stops at the blank line or at 16384 bytes; a head cut off at the cap is still
    // parsed, so its last line may be partial.
    while (head.Length < MaxHeaderBytes && !head.GetBuffer().AsSpan(0, (int)head.Length).EndsWith(EndOfHead))
    {
      // The peer closing before the blank line yields null, which ServeAsync answers with 400.
      if (await stream.ReadAsync(one).ConfigureAwait(false) == 0) return null;
      head.WriteByte(one[0]);
    }
    // Latin1 maps every byte to one char, so any byte sequence decodes without loss.
    var lines = Latin1.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
    var start = lines.FirstOrDefault()?.Split(' ');
    if (start is null || start.Length < 2) return null;

    var headers = lines.Skip(1)
      .Select(l => l.Split(':', 2))
      .Where(p => p.Length == 2)
      .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());

    // NumberStyles.None accepts digits only, so a sign, spaces or a value beyond int range fall
    // back to 0 and no body is read; "12" reads 12 bytes.
    var length = headers.TryGetValue(ContentLength, out var v)
      && int.TryParse(v, System.Globalization.NumberStyles.None,
                      System.Globalization.CultureInfo.InvariantCulture, out var n)
      ? n : 0;
    if (length > MaxBodyBytes) return null;
    var body = new byte[length];
    // A peer sending fewer bytes makes this throw an IOException, which ServeAsync swallows
    // without writing a response.
    await stream.ReadExactlyAsync(body).ConfigureAwait(false);
    // The query is dropped: "/status?x=1" becomes "/status".
    return new LoopbackRequest(start[0], start[1].Split('?')[0], headers, body);
  }

  private static async Task WriteAsync(NetworkStream stream, LoopbackResponse response)
  {
    var body = response.Json is null ? [] : Encoding.UTF8.GetBytes(response.Json);
    // The reason phrase is the enum name, as in "400 BadRequest"; Content-Length counts UTF-8
    // bytes, not chars.
    var head = $"HTTP/1.1 {(int)response.Code} {response.Code}\r\nContent-Type: application/json\r\n" +
               $"Content-Length: {body.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)}\r\nConnection: close\r\n\r\n";
    await stream.WriteAsync(Latin1.GetBytes(head)).ConfigureAwait(false);
    await stream.WriteAsync(body).ConfigureAwait(false);
  }

  public void Dispose()
  {
    // Cancelling first and then stopping the listener both end a pending accept with an exception
    // that AcceptAsync catches.
    _stop.Cancel();
    _listener.Stop();
    _stop.Dispose();
  }
}

internal sealed record LoopbackRequest(string Method, string Path, IReadOnlyDictionary<string, string> Headers, byte[] Body);
internal sealed record LoopbackResponse(HttpStatusCode Code, string Json = null)
{
  public static LoopbackResponse Status(HttpStatusCode code) => new(code);
}
