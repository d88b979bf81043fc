/*
 * Holds media-folder and rotation settings. ImageRoot and VideoRoot are kept as raw strings, and
 * the Resolved properties pass them through MediaRootResolver with null as the second argument.
 */
using System.Collections.Generic;

namespace ZalreRio.Core
{
    /// <summary>
    /// Media settings — folders of images, video or both, and how they rotate.
    /// </summary>
    [SettingsSection]
    public class MediaSettings
    {
        /// <summary>
        /// Expression-bodied, so the resolver runs on every read and nothing is cached here; a
        /// change to ImageRoot or VideoRoot shows up on the next read.
        /// </summary>
        public IReadOnlyList<string> ResolvedImageRoots => MediaRootResolver.Resolve(ImageRoot, null);
        public IReadOnlyList<string> ResolvedVideoRoots => MediaRootResolver.Resolve(VideoRoot, null);

        /// <summary>The first image root, for anything that shows one path.</summary>
        public string ResolvedImageRoot => MediaRootResolver.ResolveFirst(ImageRoot, null);
        /// <summary>
        /// Same as ResolvedImageRoot, but takes the first entry from VideoRoot.
        /// </summary>
        public string ResolvedVideoRoot => MediaRootResolver.ResolveFirst(VideoRoot, null);

        #region ScreenX-shared-keys

        /// <summary>
        /// Raw text, semicolon-separated per the description; it starts as an empty string, not
        /// null.
        /// </summary>
        [ConfigSetting(Category = "Media", Description = "Folders holding images (subfolders become categories). Semicolon-separated for more than one. Type Pictures, Videos or Music for those profile folders, or type paths — e.g. Pictures;D:\\Album Art")]
        public string ImageRoot { get; set; } = "";

        [ConfigSetting(Category = "Media", Description = "Folders holding videos (subfolders become categories). Semicolon-separated for more than one. Type Pictures, Videos or Music for those profile folders, or type paths — e.g. Pictures;Videos;D:\\Concerts")]
        public string VideoRoot { get; set; } = "";

        /// <summary>
        /// Min, Max and Step exist only on the attribute. The property itself stores any int it is
        /// given.
        /// </summary>
        [ConfigSetting(Category = "Media", Description = "Rotation interval in seconds", Min = 5, Max = 300, Step = 5)]
        public int IntervalSeconds { get; set; } = 30;

        [ConfigSetting(Category = "Media", Description = "Shuffle order (true) or alphabetical (false)")]
        public bool Shuffle { get; set; } = true;

        [ConfigSetting(Category = "Media", Description = "Ken Burns pan/zoom effect on images")]
        public bool KenBurns { get; set; } = true;

        [ConfigSetting(Category = "Media", Description = "Ambient color glow behind letterboxed images")]
        public bool AmbientGlow { get; set; } = true;

        /// <summary>
        /// There is no setter check, so any string is kept, including ones outside the three styles
        /// the description names.
        /// </summary>
        [ConfigSetting(Category = "Media", Description = "Image transition: crossfade, fade-black, or cut")]
        public string TransitionStyle { get; set; } = "crossfade";
        #endregion
    }
}
