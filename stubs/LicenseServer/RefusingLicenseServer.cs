// STAND-IN: this is a stand-in for the product's licence server, not that server. It answers every
// request with a refusal, so no licence, activation, evaluation or check-in is ever granted. It
// listens only on 127.0.0.1.
//
// JalriMex.APIService sends its requests through the proxy named in the plug-in's proxy settings
// file (bin/proxy.txt, "127.0.0.1:8666"), so each request arrives here as a proxy request
// ("GET http://<licence host>/api/... HTTP/1.1"); nothing is forwarded anywhere. Every answer is
// HTTP 200 with a JSON body in the shape APIService parses, saying no:
//   GET  .../licenses/?serial=...          []  (no such licence)
//   GET  .../evaluationcodes/?code=...     []  (no such evaluation)
//   POST .../activationcodes/request/      {"status": false, "message": ..., "code": "", "public_key": ""}
//   POST .../evaluationcodes/request/      the same
//   GET  .../activationcodes/verify/?...   {"status": false, "message": ...}
//   GET  .../evaluationcodes/verify/?...   the same
//   POST .../licenses/check-in/            {"status": false, "message": ...}
//   anything else                          {"status": false, "message": ...}
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenseServerStandIn
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        /// <summary>The proxy port APIService uses by default, and the one bin/proxy.txt names.</summary>
        public const int DefaultPort = 8666;
        public const string RefusalMessage = "Licence refused: this is the licence server stand-in, which refuses every request.";

        const int MaxHeaderBytes = 64 * 1024;
        const int MaxBodyBytes = 1024 * 1024;
        const int IoTimeoutMs = 10 * 1000;

        readonly Action<string> m_log;
        TcpListener m_listener;
        Thread m_acceptThread;
        volatile bool m_stopping;
        int m_requestCount;

        public RefusingLicenseServer(int port = DefaultPort, Action<string> log = null)
        {
            Port = port;
            m_log = log ?? (_ => { });
        }

        /// <summary>The port listened on (after Start, the actual one when 0 was asked for).</summary>
        public int Port { get; private set; }

        /// <summary>Requests answered so far (each one refused).</summary>
        public int RequestCount => m_requestCount;

        public void Start()
        {
            m_listener = new TcpListener(IPAddress.Loopback, Port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            m_acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "licence server stand-in" };
            m_acceptThread.Start();
        }

        public void Stop()
        {
            m_stopping = true;
            try
            {
                m_listener?.Stop();
            }
            catch (Exception)
            {
            }
            m_acceptThread?.Join(2000);
        }

        public void Dispose()
        {
            Stop();
        }

        void AcceptLoop()
        {
            while (!m_stopping)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (m_stopping)
                        return;
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = IoTimeoutMs;
                    client.SendTimeout = IoTimeoutMs;
                    NetworkStream stream = client.GetStream();

                    string head = ReadHead(stream);
                    if (head == null)
                        return;
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = lines[0].Split(' ');
                    string method = requestLine.Length > 0 ? requestLine[0] : "";
                    string target = requestLine.Length > 1 ? requestLine[1] : "";
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int colon = lines[i].IndexOf(':');
                        if (colon > 0)
                            headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                    }

                    string expect;
                    if (headers.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    ReadBody(stream, headers);

                    string body = RefusalFor(PathOf(target));
                    Interlocked.Increment(ref m_requestCount);
                    m_log("refused " + method + " " + target);

                    byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
                    Write(stream, "HTTP/1.1 200 OK\r\n"
                        + "Content-Type: application/json; charset=utf-8\r\n"
                        + "Content-Length: " + bodyBytes.Length + "\r\n"
                        + "Connection: close\r\n\r\n");
                    stream.Write(bodyBytes, 0, bodyBytes.Length);
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    m_log("dropped a request: " + ex.Message);
                }
            }
        }

        /// <summary>The JSON refusal for a request path (see the top of this file).</summary>
        public static string RefusalFor(string path)
        {
            path = (path ?? "").ToLowerInvariant();
            string refusal = "{\"status\": false, \"message\": \"" + RefusalMessage + "\"}";
            if (path.Contains("/licenses/check-in/"))
                return refusal;
            if (path.Contains("/activationcodes/request/") || path.Contains("/evaluationcodes/request/"))
                return "{\"status\": false, \"message\": \"" + RefusalMessage + "\", \"code\": \"\", \"public_key\": \"\"}";
            if (path.Contains("/verify/"))
                return refusal;
            if (path.EndsWith("/licenses/") || path.EndsWith("/evaluationcodes/"))
                return "[]";
            return refusal;
        }

        /// <summary>The path of a request target, whether absolute (proxy request) or not.</summary>
        static string PathOf(string target)
        {
            Uri uri;
            if (Uri.TryCreate(target, UriKind.Absolute, out uri))
                return uri.AbsolutePath;
            int query = target.IndexOf('?');
            return query >= 0 ? target.Substring(0, query) : target;
        }

        static string ReadHead(Stream stream)
        {
            var bytes = new List<byte>();
            while (bytes.Count < MaxHeaderBytes)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
                bytes.Add((byte)b);
                int n = bytes.Count;
                if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                    return Encoding.ASCII.GetString(bytes.ToArray(), 0, n - 4);
            }
            throw new InvalidDataException("request head too long");
        }

        /// <summary>Reads and drops the request body (Content-Length or chunked).</summary>
        static void ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            string value;
            if (headers.TryGetValue("Transfer-Encoding", out value) && value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                int total = 0;
                while (true)
                {
                    string sizeLine = ReadLine(stream);
                    int semi = sizeLine.IndexOf(';');
                    int size = Convert.ToInt32((semi >= 0 ? sizeLine.Substring(0, semi) : sizeLine).Trim(), 16);
                    if (size == 0)
                    {
                        while (ReadLine(stream).Length > 0) { } // trailers
                        return;
                    }
                    total += size;
                    if (total > MaxBodyBytes)
                        throw new InvalidDataException("request body too long");
                    Skip(stream, size);
                    ReadLine(stream);
                }
            }
            int length;
            if (headers.TryGetValue("Content-Length", out value) && int.TryParse(value, out length) && length > 0)
            {
                if (length > MaxBodyBytes)
                    throw new InvalidDataException("request body too long");
                Skip(stream, length);
            }
        }

        static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            while (sb.Length < MaxHeaderBytes)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                if (b == '\n')
                    return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            throw new InvalidDataException("line too long");
        }

        static void Skip(Stream stream, int count)
        {
            var buffer = new byte[Math.Min(count, 8192)];
            while (count > 0)
            {
                int read = stream.Read(buffer, 0, Math.Min(count, buffer.Length));
                if (read <= 0)
                    throw new EndOfStreamException();
                count -= read;
            }
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
