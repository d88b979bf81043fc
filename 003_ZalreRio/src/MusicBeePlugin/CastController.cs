/*
 * A disposable HTTP response shape with a status code and a body stream, and four outcomes for
 * launching cast control.
 */
using System;
using System.Net.Http;
using PRIVIVIK.Cast;
using MusicBeePlugin;

namespace MusicBeePlugin
{
    internal interface ICharmHttpResponse : IDisposable
    {
        int StatusCode { get; }
        System.IO.Stream GetResponseStream();
    }
    internal enum CastControlLaunchResult
    {
        PopupOpened,
        BrowserOpened,
        Unconfirmed,
        Failed,
    }
}
