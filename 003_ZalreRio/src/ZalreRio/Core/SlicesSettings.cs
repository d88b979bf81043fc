using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// Shuffle slices settings — the user-tunable slate for the dashboard's Slices mode.
    /// </summary>
    [SettingsSection]
    public class SlicesSettings
    {
        #region panel

        /// <summary>Entry ids in the user's preferred order: the keyed rows and the field groups (<c>slice:&lt;field&gt;</c>).</summary>
        [ConfigSetting(Category = "Slices", Description = "Row order (comma-separated entry ids; key rows and slice:<field> groups)")]
        public List<string> Order { get; set; }

        /// <summary>Entry ids the user has switched off.</summary>
        [ConfigSetting(Category = "Slices", Description = "Entries switched off (comma-separated entry ids)")]
        public List<string> Hidden { get; set; }

        /// <summary>Values the user pinned from a group's More… list, as <c>&lt;group id&gt;:&lt;value&gt;</c>.</summary>
        [ConfigSetting(Category = "Slices", Description = "Values pinned from a group's More… list, as <group>:<value>", Tier = SettingTier.Advanced)]
        public List<string> Pinned { get; set; }

        /// <summary>How many values each field gets as its own row before the More… list.</summary>
        [ConfigSetting(Category = "Slices", Description = "How many values of a field get a row before the More… list (one number for every group)", Min = 1, Max = 200)]
        public int TopN { get; set; }

        /// <summary>Covers per row (<c>0</c> = every album in the value).</summary>
        [ConfigSetting(Category = "Slices", Description = "Covers per row (0 = every album in the value)", Min = 0, Max = 200)]
        public int RowLength { get; set; }
        #endregion

        #region formula override

        /// <summary>DSL formula behind each query-backed row, keyed by row id; an empty or missing key means the row's default formula.</summary>
        [ConfigSetting(Category = "Slices", Description = "DSL formulas for the query-backed rows (favorites, unrated, topRated)", Tier = SettingTier.Advanced)]
        public Dictionary<string, string> RowQueries { get; set; }
        #endregion
    }
}
