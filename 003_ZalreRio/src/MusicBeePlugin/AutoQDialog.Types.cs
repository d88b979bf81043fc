/*
 * Declares nested types for the partial AutoQDialog form: a rectangle held as four int edges, and
 * an enum of three view modes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;
using ZalreRio.Core;
using ZalreRio.Core.Stations;

namespace MusicBeePlugin
{
    public partial class AutoQDialog : Form
    {
        #region PlanSection

        #endregion  // PlanSection

        #region ShelvesSection

        #endregion  // ShelvesSection

        #region ViewPanelSection

        #endregion  // ViewPanelSection

        /// <summary>
        /// Fields sit in memory in declared order (Left, Top, Right, Bottom), since C# structs use
        /// sequential layout by default.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Explicit numbers keep each mode's integer value fixed even if members are reordered.
        /// </summary>
        public enum ViewMode
        {
            Queue = 0,
            Preview = 1,
            Builder = 2,
        }
    }
}
