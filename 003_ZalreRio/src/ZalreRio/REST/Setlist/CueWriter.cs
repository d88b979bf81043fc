/*
 * Turns a parsed Setlist into CUE sheet text and writes it to disk. Build emits the performer,
 * title and file header, then one TRACK with a TITLE and INDEX 01 per entry, using CRLF line ends.
 * BuildBytes encodes that text as UTF-8 with a byte-order mark, and WriteAtomic puts the bytes in
 * place through a temporary file.
 */
using System;
using System.Text;
using System.IO;

namespace ZalreRio.REST.Setlist
{
    public static class CueWriter
    {
        public static string Build(Setlist setlist, string audioFileName, string albumArtist, string albumTitle)
        {
            if (setlist == null) throw new ArgumentNullException("setlist");
            var sb = new StringBuilder();

            sb.Append("PERFORMER \"").Append(EscapeCueString(albumArtist ?? string.Empty)).Append("\"\r\n");
            sb.Append("TITLE \"").Append(EscapeCueString(albumTitle ?? string.Empty)).Append("\"\r\n");
            sb.Append("FILE \"").Append(EscapeCueString(audioFileName ?? string.Empty)).Append("\" ")
              .Append(FormatKeywordFromExtension(audioFileName)).Append("\r\n");

            foreach (var e in setlist.Entries)
            {
                // Track numbers come from IndexNumber padded to two digits; values of 100 or more
                // print with three.
                sb.Append("  TRACK ").Append(e.IndexNumber.ToString("D2")).Append(" AUDIO\r\n");
                sb.Append("    TITLE \"").Append(EscapeCueString(e.Title)).Append("\"\r\n");
                sb.Append("    INDEX 01 ").Append(MsToCueIndex(e.StartTimeMs)).Append("\r\n");
            }

            return sb.ToString();
        }

        public static byte[] BuildBytes(Setlist setlist, string audioFileName, string albumArtist, string albumTitle)
        {
            string text = Build(setlist, audioFileName, albumArtist, albumTitle);
            return new UTF8Encoding(true).GetBytes(text); // CUE readers like BOM
        }

        /// <summary>
        /// Double quotes are removed rather than escaped, so a title like Say "Hi" becomes Say Hi
        /// and cannot close the quoted field early.
        /// </summary>
        private static string EscapeCueString(string s)
        {
            // CUE strings are typically Latin-1 / UTF-8 quoted; double quotes are the only true escape conflict.
            return (s ?? string.Empty).Replace("\"", "");
        }

        /// <summary>
        /// Null, empty or unrecognized extensions all map to WAVE.
        /// </summary>
        private static string FormatKeywordFromExtension(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "WAVE";
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            switch (ext)
            {
                case ".mp3": return "MP3";
                case ".aiff":
                case ".aif": return "AIFF";
                default: return "WAVE";
            }
        }

        /// <summary>
        /// For example, 65,500 ms gives 65 s, written 01:05, and the 500 ms remainder gives 500 *
        /// 75 / 1000 = 37 frames, so the result is "01:05:37". Minutes are not capped, so values
        /// past 99 print with three digits.
        /// </summary>
        private static string MsToCueIndex(int totalMs)
        {
            if (totalMs < 0) totalMs = 0;
            int totalSeconds = totalMs / 1000;
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            int remainderMs = totalMs % 1000;
            int frames = (int)((long)remainderMs * 75 / 1000);
            return string.Format("{0:D2}:{1:D2}:{2:D2}", minutes, seconds, frames);
        }

        public static void WriteAtomic(string cuePath, byte[] cueBytes)
        {
            if (cuePath == null) throw new ArgumentNullException("cuePath");
            if (cueBytes == null) throw new ArgumentNullException("cueBytes");

            string tempPath = cuePath + "." + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            string backupPath = cuePath + ".bak";

            // True only while the temporary file exists and has not yet been moved into place, so
            // the finally block deletes it only when a step failed.
            bool written = false;
            try
            {
                File.WriteAllBytes(tempPath, cueBytes);
                written = true;

                if (File.Exists(cuePath))
                {
                    // An existing CUE file is swapped out, with its previous contents kept at the
                    // .bak path.
                    File.Replace(tempPath, cuePath, backupPath);
                }
                else
                {
                    File.Move(tempPath, cuePath);
                }
                written = false;
            }
            finally
            {
                if (written)
                {
                    // Cleanup errors are swallowed so that the original exception is the one that
                    // propagates.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                    catch { }
                }
            }
        }
    }
}
