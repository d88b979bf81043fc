using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZalreRio.Core.Stations;

namespace MusicBeePlugin
{
    /// <summary>The Workbench's station preset menu (📡▾) and the run-length box's rule.</summary>
    public static class StationMenuBuilder
    {
        /// <summary>Refills the menu: one item per saved station (click plays it), then "Save current run as station…".</summary>
        public static void Fill(ContextMenuStrip menu, IReadOnlyList<Station> stations, Action<Station> play, Action saveCurrent)
        {
            menu.Items.Clear();
            foreach (var station in stations)
            {
                var s = station;
                menu.Items.Add("📡 " + s.Name, null, (o, e) => play(s));
            }
            if (stations.Count == 0) menu.Items.Add("No saved stations").Enabled = false;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Save current run as station…", null, (o, e) => saveCurrent());
        }

        /// <summary>"Stop after" minutes: a whole number from 1 to 1440 (a day); empty is no limit (null).</summary>
        public static bool TryParseDurationMinutes(string text, out int? minutes)
        {
            minutes = null;
            var t = (text ?? "").Trim();
            if (t.Length == 0) return true;
            if (!int.TryParse(t, out int v) || v < 1 || v > 1440) return false;
            minutes = v;
            return true;
        }
    }
}
