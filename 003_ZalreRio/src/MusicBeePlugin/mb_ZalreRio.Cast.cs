using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PRIVIVIK;
using ZalreRio.Core;
using ZalreRio.REST;

namespace MusicBeePlugin
{
    // The native Cast output: NativeCastOutputProvider publishes the in-process bridge MBXCast attaches to,
    // with native playback through the Shell's /meta/cast routes. It starts after the hub's server (whose
    // client registry and queue handlers it uses) and is disposed before the hub stops.
    public partial class Plugin
    {
        private NativeCastOutputProvider? _castOutput;

        partial void StartCastOutput()
        {
            RestServer server = _controller!.Server;
            HubSettings settings = _controller.Settings;
            _castOutput = new NativeCastOutputProvider(_storagePath!, settings, server.Clients,
                new NativeCastQueueConfiguration(settings, _storagePath!), _ui, OpenCastControl,
                line => Log.Info(line), ShellRequest, () => Control.FromHandle(_api.MB_GetWindowHandle()),
                new NativeCastPlayback(server.Clients, server.Queue, ShellRequest),
                () =>
                {
                    ShowSettings();
                    return Task.CompletedTask;
                });
        }

        partial void StopCastOutput()
        {
            _castOutput?.Dispose();
            _castOutput = null;
        }

        // Cast Control is the hub's cast page, opened with the picker intent's token when one is armed.
        private Task OpenCastControl(string? intent)
        {
            string? token = intent?.Substring(intent.IndexOf(':') + 1);
            Process.Start(NativeCastWindowRequest.Url(_controller!.Settings.RestPort, token));
            return Task.CompletedTask;
        }

        // One request to the Shell's /meta endpoints, SAC-signed with this hub's paired secret; (0, null) when
        // the Shell does not answer.
        private (int, string?) ShellRequest(string method, string path, string? body, int timeoutMs) =>
            ShellRequest(_controller!.Settings, method, path, body, timeoutMs);

        internal static (int, string?) ShellRequest(HubSettings settings, string method, string path, string? body, int timeoutMs)
        {
            ShellTarget shell = ShellAddressRules.Resolve(settings.ShellAddress, settings.RestPort);
            byte[] bytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            var request = (HttpWebRequest)WebRequest.Create("http://" + shell.Host + ":" + shell.Port + path);
            request.Method = method;
            request.Proxy = null;
            request.Timeout = request.ReadWriteTimeout = timeoutMs;
            if (SacSecret.TryCurrent(settings.HubId, out byte[] secret))
            {
                string header = SacPushRules.HeaderFor(secret, SacNonce.Mint(), method, path.Split('?')[0], bytes);
                if (header != null)
                    request.Headers[SacMac.HeaderName] = header;
            }
            try
            {
                if (body != null)
                {
                    request.ContentType = "application/json; charset=utf-8";
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                    return ((int)response.StatusCode, ReadAnswer(response));
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse refused)
            {
                using (refused)
                    return ((int)refused.StatusCode, ReadAnswer(refused));
            }
            catch (WebException ex)
            {
                Log.Debug("Shell {Method} {Path} at {Host}:{Port}: no answer ({Error})", method, path, shell.Host, shell.Port, ex.Message);
                return (0, null);
            }
        }

        private static string ReadAnswer(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
