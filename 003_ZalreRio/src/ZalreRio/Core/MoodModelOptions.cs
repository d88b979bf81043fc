using System.Linq;

namespace ZalreRio.Core
{
    /// <summary>
    /// The dropdown options for the mood model setting: the choices found in the data folder,
    /// accepted when the selection is a valid model name, defaulting to the built-in model.
    /// </summary>
    public sealed class MoodModelOptions : ISettingOptionsProvider
    {
        /// <summary>
        /// The choices come from the data folder as MoodModelSelection lists them.
        /// </summary>
        public string[] Options()
        {
            return MoodModelSelection.ListChoices(MoodModelSelection.DataFolder).ToArray();
        }

        public bool Accepts(string value)
        {
            return MoodModelSelection.IsAcceptable(value);
        }

        /// <summary>
        /// Matches the built-in LoadFor runs for every selection except Model 180.
        /// </summary>
        public string Default => "Model 296";
    }
}
