/*
 * Looks for artwork in a track's folder. It lists the folder's image files once, then tries a
 * fixed list of base names in priority order. HTTP urls, missing folders and any IO error give
 * null, and errors are only logged at debug level.
 */
using System;
using System.IO;
using System.Linq;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// Finds an image file that sits beside a local track (cover.jpg, folder.jpg, etc.).
    /// </summary>
    internal static class FolderArtwork
    {
        private static readonly Logger _log = HubLogger.GetLogger("FolderArtwork");
        private static readonly string[] Names = { "cover", "folder", "front", "albumart", "album" };
        private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

        public static string Find(string fileUrl)
        {
            if (string.IsNullOrEmpty(fileUrl) || fileUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                string dir = Path.GetDirectoryName(fileUrl);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
                var images = Directory.GetFiles(dir)
                    .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
                // The order of Names decides the result, not the directory order: a folder holding
                // both folder.png and cover.jpg returns cover.jpg.
                foreach (string name in Names)
                {
                    string hit = images.FirstOrDefault(f =>
                        string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
                    if (hit != null) return hit;
                }
            }
            catch (Exception ex) { _log.Debug("Folder artwork lookup failed: {Err}", ex.Message); }
            return null;
        }
    }
}
