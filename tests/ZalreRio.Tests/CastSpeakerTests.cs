/*
 * Runs CastSpeaker.exe under mono on a random 127.x.y.z address and tests the Cast client classes
 * against it. The first test scans mDNS on loopback and picks the service at the speaker's
 * address. It builds a CastReceiver from that service's TXT properties, then folds in eureka_info
 * fetched from port 8008. The second test opens a TLS CastChannel to port 8009 and runs its read
 * loop, then asks receiver-0 for status and launches an app. It then loads a URL served by a local
 * HttpListener on the transport that the launch returned. It checks that the speaker played and
 * fetched that URL and that the channel logged PING answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using PRIVIVIK.Cast;
using SsdpCore;
using Xunit;

namespace ZalreRio.Tests;

// The Shell's Cast path against the speaker stand-in on a loopback address of its own: the mDNS scan and
// eureka_info fold into a CastReceiver as CastHost does it, and CastChannel talks Cast v2 over CastTls.
public class CastSpeakerTests
{
    const string Media = "urn:x-cast:com.google.cast.media";

    /// <summary>
    /// Owns the speaker process for one test: the constructor blocks until the process prints a
    /// line starting with ready, and Dispose kills it.
    /// </summary>
    sealed class RunningSpeaker : IDisposable
    {
        readonly Process _process;
        public readonly string Address;
        public const int CastPort = 8009;

        public RunningSpeaker(string name)
        {
            var r = new Random();
            Address = "127." + r.Next(1, 255) + "." + r.Next(0, 256) + "." + r.Next(2, 255);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CastSpeaker.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Address + " \"" + name + "\" 8008 " + CastPort)
                { UseShellExecute = false, RedirectStandardOutput = true });
            string? line;
            // A null line means the process closed its output before it was ready, and the assert
            // below turns that into a test failure.
            while ((line = _process!.StandardOutput.ReadLine()) != null && !line.StartsWith("ready")) { }
            Assert.NotNull(line);
            // The rest of the output is drained in the background so that the redirected pipe
            // cannot fill up and stall the speaker.
            _ = _process.StandardOutput.ReadToEndAsync();
        }

        /// <summary>
        /// Kill throws InvalidOperationException when the process has already exited; that case is
        /// ignored so that the process object is still disposed.
        /// </summary>
        public void Dispose() { try { _process.Kill(); } catch (InvalidOperationException) { } _process.Dispose(); }
    }

    [Fact]
    public async Task MdnsScanFindsTheSpeakerAndEurekaInfoFoldsIntoItsReceiver()
    {
        using var speaker = new RunningSpeaker("Kitchen");
        using var scanner = new MdnsScanner((_, _) => { }, IPAddress.Loopback);

        var services = await scanner.ScanAsync("_googlecast._tcp", 1500, CancellationToken.None);
        // Other speakers started by parallel tests may answer the same scan, so the service is
        // picked by address and exactly one must match.
        var s = Assert.Single(services, x => x.IPAddress == speaker.Address);
        var receiver = CastReceiverParser.FromMdns(s.Name, s.IPAddress, s.Port, s.Properties);
        using var http = new HttpClient();
        CastReceiverParser.ApplyEurekaInfo(receiver, await http.GetStringAsync("http://" + speaker.Address + ":8008/setup/eureka_info?options=detail"));

        Assert.Equal("Kitchen", receiver.Name);
        // The receiver keeps the Cast port 8009, not the HTTP port 8008 that eureka_info came
        // from.
        Assert.Equal(RunningSpeaker.CastPort, receiver.Port);
        Assert.Equal(s.Properties["id"], receiver.Id);
        Assert.Equal("CastSpeaker", receiver.Model);
        Assert.False(string.IsNullOrEmpty(receiver.CastBuild));
    }

    [Fact]
    public async Task SpeakerAnswersCastChannelAndFetchesTheLoadedMedia()
    {
        using var speaker = new RunningSpeaker("Den");
        using var media = new HttpListener();
        string url = "http://" + speaker.Address + ":8010/track.mp3";
        media.Prefixes.Add("http://" + speaker.Address + ":8010/");
        media.Start();
        // Serves one request with 4096 zero bytes and returns the path that was asked for, so
        // awaiting it shows the speaker fetched the loaded URL.
        var fetched = Task.Run(async () =>
        {
            var ctx = await media.GetContextAsync();
            ctx.Response.OutputStream.Write(new byte[4096], 0, 4096);
            ctx.Response.Close();
            return ctx.Request.Url!.AbsolutePath;
        });
        var log = new List<string>();
        // A 200 ms heartbeat makes the PING exchange that the log assertion looks for happen
        // within the test's few seconds.
        var channel = new CastChannel(CastTls.Connect(speaker.Address, RunningSpeaker.CastPort, TimeSpan.FromSeconds(5), null),
            "sender-0", l => { lock (log) log.Add(l); }, heartbeat: TimeSpan.FromMilliseconds(200));
        using var stop = new CancellationTokenSource();
        // The read loop is started before any request and is awaited only after stop is cancelled
        // at the end.
        var reading = channel.RunAsync(stop.Token);
        var wait = TimeSpan.FromSeconds(5);

        channel.Connect("receiver-0");
        string status = await channel.RequestAsync("receiver-0", "urn:x-cast:com.google.cast.receiver", "{\"type\":\"GET_STATUS\"}", a => a.Contains("RECEIVER_STATUS"), wait);
        Assert.Contains("\"applications\":[]", status);
        string launched = await channel.RequestAsync("receiver-0", "urn:x-cast:com.google.cast.receiver", "{\"type\":\"LAUNCH\",\"appId\":\"CC1AD845\"}", a => a.Contains("RECEIVER_STATUS"), wait);
        // The first application in the LAUNCH answer carries the transportId; the channel connects
        // to it and sends the media LOAD there.
        string transport = System.Text.Json.JsonDocument.Parse(launched).RootElement.GetProperty("status").GetProperty("applications")[0].GetProperty("transportId").GetString()!;
        channel.Connect(transport);
        string loaded = await channel.RequestAsync(transport, Media, "{\"type\":\"LOAD\",\"media\":{\"contentId\":\"" + url + "\",\"streamType\":\"BUFFERED\",\"contentType\":\"audio/mpeg\",\"duration\":30}}", a => a.Contains("MEDIA_STATUS"), wait);

        var st = CastMediaStatus.Parse(loaded);
        Assert.Equal("PLAYING", st!.PlayerState);
        Assert.Equal(url, st.ContentId);
        Assert.Equal("/track.mp3", await fetched);
        Assert.Contains(log, l => l.Contains("the receiver answers PINGs"));
        // Cancelling and then awaiting the read loop lets it finish before the channel's
        // connection, the listener and the speaker are disposed.
        stop.Cancel();
        await reading;
    }
}
