/*
 * Inert IClouseauApi: reports itself unavailable, returns null states and an empty list, and sets
 * the out file path to null.
 */
namespace ZalreRio.Core
{
    public class ClouseauApiStub : IClouseauApi
    {
        public bool IsAvailable => false;
        public string GetValidationState() => null;
        public string GetValidationStateAndSave(out string filePath) { filePath = null; return null; }
        public string[] GetExistingValidationStates() => new string[0];
    }
}
