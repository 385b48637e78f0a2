/*
 * Imitates an OTLP collector for the export tests. Binding to port 0 lets the system choose a free
 * port, which Endpoint reports. The constructor starts listening and begins ReceiveAsync at once,
 * so Request completes once the first connection's request is whole. That text is kept even if the
 * sender closes early.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Mddso.Common.Logging.Tests;

/// <summary>
/// A listener on 127.0.0.1 that stands as the OpenTelemetry collector and keeps the text of the
/// first request it receives: an HTTP/1.1 request whole, or the HTTP/2 preface that gRPC opens with.
/// </summary>
internal sealed class Collector : IDisposable
{
    private const string Http2Preface = "PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n";
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public Collector()
    {
        _listener.Start();
        Request = ReceiveAsync();
    }

    public string Endpoint => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    public Task<string> Request { get; }

    private async Task<string> ReceiveAsync()
    {
        using var client = await _listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var received = new List<byte>();
        var buffer = new byte[8192];
        string text;
        // Latin-1 maps each byte to one char, so binary protobuf bytes survive for regex matching
        // and the string length equals the byte count.
        while (!IsComplete(text = Encoding.Latin1.GetString(received.ToArray())))
        {
            var count = await stream.ReadAsync(buffer);
            if (count == 0)
            {
                break;
            }

            received.AddRange(buffer[..count]);
        }

        if (!text.StartsWith(Http2Preface))
        {
            // Only HTTP/1.1 gets a reply; the HTTP/2 preface is left unanswered.
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
        }

        return text;
    }

    private static bool IsComplete(string text)
    {
        if (text.StartsWith(Http2Preface))
        {
            return true;
        }

        var headersEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (headersEnd < 0)
        {
            return false;
        }

        const string lengthHeader = "\r\nContent-Length: ";
        var lengthStart = text.IndexOf(lengthHeader, StringComparison.OrdinalIgnoreCase) + lengthHeader.Length;
        var length = int.Parse(text[lengthStart..text.IndexOf('\r', lengthStart)]);
        // If the headers end at index 100 and Content-Length is 20, the request is complete once
        // the text reaches 124 chars: 100, plus 4 for the blank line, plus 20.
        return text.Length >= headersEnd + 4 + length;
    }

    public void Dispose() => _listener.Stop();
}
