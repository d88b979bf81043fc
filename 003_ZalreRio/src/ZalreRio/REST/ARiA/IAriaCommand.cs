/*
 * A command gets a raw parameter string and a context, and Execute returns a bool.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MBXU;
using ZalreRio.Core;
using MusicBeePlugin;
namespace ZalreRio.REST.ARiA
{
    public interface IAriaCommand
    {
        bool Execute(string parameters, AriaCommandContext context);
    }
}
