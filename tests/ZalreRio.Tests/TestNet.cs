/*
 * Gives tests a loopback port for a server they start, plus one blocking HTTP call to such a
 * server. The call returns the status code and body even for error statuses, so a test can assert
 * on error replies directly.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalreRio.Tests;

/// <summary>A loopback port nothing listens on, for the server a test starts, and one HTTP call to it.</summary>
internal static class TestNet
{
    internal static int FreePort()
    {
        // Binding to port 0 makes the OS choose an unused port, which is read back and released at
        // once.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// ticket is sent in X-ZalreRio-Ticket, and a body is sent as UTF-8 JSON only when one is
    /// given.
    /// </summary>
    internal static (int Status, string Body) Call(int port, string method, string path, string body = null, string ticket = null)
    {
        var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}{path}");
        request.Method = method;
        if (ticket != null) request.Headers["X-ZalreRio-Ticket"] = ticket;
        if (body != null)
        {
            request.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        // HttpWebRequest throws for 4xx and 5xx replies. The filter takes the attached response so
        // callers still see those statuses, while failures with no response, such as a refused
        // connection, still throw.
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
            return ((int)response.StatusCode, reader.ReadToEnd());
    }
}
