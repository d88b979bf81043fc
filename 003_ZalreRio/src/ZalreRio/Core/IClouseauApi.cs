namespace ZalreRio.Core
{
    /// <summary>
    /// The Clouseau plugin's validation-state surface (ClouseauApiStub, ClouseauApiReflectionWrapper).
    /// </summary>
    public interface IClouseauApi
    {
        bool IsAvailable { get; }
        string GetValidationState();
        string GetValidationStateAndSave(out string filePath);
        string[] GetExistingValidationStates();
    }
}
