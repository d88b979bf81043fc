/*
 * Adapts an object known only at runtime to the interface this class implements. The constructor
 * looks up each member by name once, and every call invokes the cached handle through reflection.
 * A missing member leaves its handle null, so its call returns null, false or an empty array.
 * Exceptions thrown during a call are caught the same way, and every method except IsAvailable
 * logs the message first.
 */
using System;
using System.Reflection;

namespace ZalreRio.Core
{
    /// <summary>
    /// Reflection-based wrapper for Clouseau's IClouseauApi interface.
    /// Uses cached MethodInfo objects to avoid repeated reflection lookups.
    /// </summary>
    internal class ClouseauApiReflectionWrapper : IClouseauApi
    {
        private readonly object _instance;
        private readonly Type _type;
        private readonly Action<string> _log;

        // Cached MethodInfo objects for performance
        private readonly MethodInfo _getValidationState;
        private readonly MethodInfo _getValidationStateAndSave;
        private readonly MethodInfo _getExistingValidationStates;
        private readonly PropertyInfo _isAvailable;

        public ClouseauApiReflectionWrapper(object instance, Type type, Action<string> log)
        {
            _instance = instance;
            _type = type;
            _log = log;

            // Cache MethodInfo objects
            _isAvailable = type.GetProperty("IsAvailable");
            // Type.EmptyTypes selects only the parameterless overload. GetValidationStateAndSave
            // is looked up by name alone, so that name must be unique on the type.
            _getValidationState = type.GetMethod("GetValidationState", Type.EmptyTypes);
            _getValidationStateAndSave = type.GetMethod("GetValidationStateAndSave");
            _getExistingValidationStates = type.GetMethod("GetExistingValidationStates", Type.EmptyTypes);

            _log($"ClouseauApiReflectionWrapper: Cached methods - IsAvailable={_isAvailable != null}, " +
                 $"GetValidationState={_getValidationState != null}");
        }

        public bool IsAvailable
        {
            get
            {
                try
                {
                    // Unboxing to bool throws when the property is not a bool, and the catch turns
                    // that into false, the same as a missing property.
                    return _isAvailable != null && (bool)_isAvailable.GetValue(_instance);
                }
                catch
                {
                    return false;
                }
            }
        }

        public string GetValidationState()
        {
            try
            {
                return _getValidationState?.Invoke(_instance, null) as string;
            }
            catch (Exception ex)
            {
                _log($"ClouseauApiReflectionWrapper: GetValidationState error: {ex.Message}");
                return null;
            }
        }

        public string GetValidationStateAndSave(out string filePath)
        {
            filePath = null;
            try
            {
                if (_getValidationStateAndSave == null)
                    return null;

                // A one-slot array is needed because Invoke copies the out parameter's value back
                // into this array after the call, which is how filePath is read below.
                object[] parameters = new object[] { null };
                string result = _getValidationStateAndSave.Invoke(_instance, parameters) as string;
                filePath = parameters[0] as string;
                return result;
            }
            catch (Exception ex)
            {
                _log($"ClouseauApiReflectionWrapper: GetValidationStateAndSave error: {ex.Message}");
                return null;
            }
        }

        public string[] GetExistingValidationStates()
        {
            try
            {
                // A missing method and a result that is not a string array both yield a fresh
                // empty array, so callers never receive null.
                return _getExistingValidationStates?.Invoke(_instance, null) as string[] ?? new string[0];
            }
            catch (Exception ex)
            {
                _log($"ClouseauApiReflectionWrapper: GetExistingValidationStates error: {ex.Message}");
                return new string[0];
            }
        }
    }
}
