namespace ZalreRio.Core
{
    /// <summary>
    /// An ARiA preset — a user-saved script shown in the quick-scripts section
    /// of the ARiA terminal and run with one click.
    /// </summary>
    public class AriaPreset
    {
        /// <summary>Display name shown in the preset list.</summary>
        public string? Name { get; set; }

        /// <summary>Script text.</summary>
        public string? Script { get; set; }

        /// <summary>
        /// Optional icon for the preset button. Blank means the default script icon.
        /// </summary>
        public string? Icon { get; set; }
    }

    /// <summary>
    /// A user-saved custom command: a typed command ARiA offers alongside the
    /// built-in ones. Type "js" carries a JavaScript fragment; Type "cs" carries
    /// the name of a saved C# script file.
    /// </summary>
    public class AriaCustomCommand
    {
        /// <summary>Command name.</summary>
        public string? Name { get; set; }

        /// <summary>
        /// Command type: "js" = JavaScript fragment, "cs" = the Script field is
        /// the name of a C# script file.
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// For type "js": a JavaScript fragment. For type "cs": the .cs file name.
        /// </summary>
        public string? Script { get; set; }

        /// <summary>Optional description shown in the menu.</summary>
        public string? Description { get; set; }
    }

    /// <summary>
    /// A program the ARiA run(&lt;ProgramName&gt;) command is allowed to launch — a
    /// whitelist entry kept in hubsettings.json under "ariaAllowedPrograms".
    /// </summary>
    public class AriaAllowedProgram
    {
        /// <summary>
        /// The name used in run(...).
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Executable path or file name.
        /// </summary>
        public string? Path { get; set; }

        /// <summary>
        /// Arguments appended to every launch of this program. Optional — blank
        /// launches the program with no arguments.
        /// </summary>
        public string Args { get; set; } = "";

        /// <summary>
        /// When true the program is launched with no visible window.
        /// </summary>
        public bool Hidden { get; set; }
    }
}
