using PRIVIVIK;
using System;
using ZalreRio.Core;

namespace ZalreRio.REST
{
    /// <summary>
    /// Provides security functions to validate file paths and prevent path traversal attacks.
    /// </summary>
    public static class PathSecurity
    {
        /// <summary>
        /// Validates if a path is safe for image access.
        /// </summary>
        /// <param name="path">Path to validate.</param>
        /// <param name="errorReason">Error reason if invalid.</param>
        /// <returns>True if valid, false otherwise.</returns>
        public static bool IsValidImagePath(string path, out string errorReason)
            => PathValidator.IsValid(path, PathValidator.ImageExtensions, out errorReason);

        /// <summary>
        /// Validates if a path is safe for audio access.
        /// </summary>
        /// <param name="path">Path to validate.</param>
        /// <param name="errorReason">Error reason if invalid.</param>
        /// <returns>True if valid, false otherwise.</returns>
        public static bool IsValidAudioPath(string path, out string errorReason)
            => PathValidator.IsValid(path, PathValidator.AudioExtensions, out errorReason);

        /// <summary>
        /// Validates if a path is safe for video access.
        /// </summary>
        /// <param name="path">Path to validate.</param>
        /// <param name="errorReason">Error reason if invalid.</param>
        /// <returns>True if valid, false otherwise.</returns>
        public static bool IsValidVideoPath(string path, out string errorReason)
            => PathValidator.IsValid(path, PathValidator.VideoExtensions, out errorReason);

        /// <summary>
        /// Validates if a path is safe for PDF access.
        /// </summary>
        /// <param name="path">Path to validate.</param>
        /// <param name="errorReason">Error reason if invalid.</param>
        /// <returns>True if valid, false otherwise.</returns>
        public static bool IsValidPdfPath(string path, out string errorReason)
            => PathValidator.IsValid(path, PathValidator.PdfExtensions, out errorReason);

        /// <summary>
        /// Checks if a path is within a root folder (prevents path traversal).
        /// </summary>
        public static bool IsUnderRoot(string filePath, string rootPath, out string errorReason)
            => PathValidator.IsUnderRoot(filePath, rootPath, out errorReason);

        /// <summary>
        /// Unlike the IsValid* methods, this logs every rejection and discards the reason,
        /// returning only a bool.
        /// </summary>
        private static bool Validate(string path, string[] extensions, string context)
        {
            if (PathValidator.IsValid(path, extensions, out var errorReason))
                return true;

            // Only the first 100 characters of the path are logged, e.g. a 250-character path is
            // clipped. A null path logs "<null>".
            HubLogger.GetLogger("Security").Warn(
                "Blocked unsafe {Context} path: {Reason} (path: {Path})",
                context, errorReason, path?.Substring(0, Math.Min(path?.Length ?? 0, 100)) ?? "<null>");
            return false;
        }

        /// <summary>
        /// The context default only changes the log wording, never the extension set that is
        /// checked.
        /// </summary>
        public static bool ValidateImagePath(string path, string context = "image")
            => Validate(path, PathValidator.ImageExtensions, context);

        public static bool ValidateAudioPath(string path, string context = "audio stream")
            => Validate(path, PathValidator.AudioExtensions, context);

        public static bool ValidateVideoPath(string path, string context = "video")
            => Validate(path, PathValidator.VideoExtensions, context);

        public static bool ValidatePdfPath(string path, string context = "PDF booklet")
            => Validate(path, PathValidator.PdfExtensions, context);
    }
}
