/*
 * Registers the now-playing routes on one NowPlayingHandlers built over Api, Settings and
 * CueResolver: artwork, lyrics, position, tags, artist and soundtrack pictures, spectrum and sound
 * graphs, and peak.
 */
using ZalreRio.REST.Handlers;

namespace ZalreRio.REST
{
    public sealed partial class RestServer
    {
        partial void RegisterNowPlayingRoutes()
        {
            var n = new NowPlayingHandlers(Api, Settings, CueResolver);
            // Routes wrapped in a lambda give the handler only the response; method groups like
            // GetFileProperty and GetTag get the request.
            Routes.Get("/nowplaying/artwork", (req, res) => n.GetArtwork(res));
            Routes.Get("/nowplaying/lyrics", (req, res) => n.GetLyrics(res));
            Routes.Get("/nowplaying/position", (req, res) => n.GetPosition(res));
            Routes.Get("/nowplaying/property", n.GetFileProperty);
            Routes.Get("/nowplaying/tag", n.GetTag);
            Routes.Get("/nowplaying/artwork-url", (req, res) => n.GetArtworkUrl(res));
            Routes.Get("/nowplaying/downloaded-artwork", (req, res) => n.GetDownloadedArtwork(res));
            Routes.Get("/nowplaying/downloaded-artwork-url", (req, res) => n.GetDownloadedArtworkUrl(res));
            Routes.Get("/nowplaying/downloaded-lyrics", (req, res) => n.GetDownloadedLyrics(res));
            Routes.Get("/nowplaying/artist-picture", n.GetArtistPicture);
            Routes.Get("/nowplaying/artist-thumbnail", (req, res) => n.GetArtistThumbnail(res));
            Routes.Get("/nowplaying/artist-picture-urls", n.GetArtistPictureUrls);
            // \d+ admits only digits, and the capture goes to the handler as it was matched.
            Routes.Pattern("^/nowplaying/artist-pictures/(\\d+)$", "GET", n.GetArtistPictureByIndex);
            Routes.Get("/nowplaying/is-soundtrack", (req, res) => n.IsSoundtrack(res));
            Routes.Get("/nowplaying/soundtrack-pictures", n.GetSoundtrackPictureUrls);
            // Spectrum, sound graph and peak readings come through response-only handlers, so no
            // request data reaches them.
            Routes.Get("/nowplaying/spectrum", (req, res) => n.GetSpectrumData(res));
            Routes.Get("/nowplaying/sound-graph", (req, res) => n.GetSoundGraph(res));
            Routes.Get("/nowplaying/sound-graph-ex", (req, res) => n.GetSoundGraphEx(res));
            Routes.Get("/nowplaying/peak", (req, res) => n.GetPeak(res));
        }
    }
}
