/*
 * Serves HTTP debug endpoints that report on the Clouseau plugin through an IClouseauApi taken
 * from a factory. The state, save and file-list handlers first check IsAvailable and answer 503
 * when it is false. The state and save handlers answer 500 when the plugin returns null or empty
 * JSON. Otherwise they parse that JSON and send it under "state", with plugin set to "clouseau".
 */
using System;
using System.Net;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    public class DebugHandlers
    {
        /// <summary>
        /// The factory runs on every read of Clouseau, so each access fetches a fresh instance
        /// instead of one captured at construction.
        /// </summary>
        private readonly Func<IClouseauApi> _getClouseau;
        private IClouseauApi Clouseau => _getClouseau();

        public DebugHandlers(Func<IClouseauApi> getClouseau)
        {
            // A null factory is replaced by one that builds a new ClouseauApiStub on each access,
            // so handlers never invoke a null delegate.
            _getClouseau = getClouseau ?? (() => new ClouseauApiStub());
        }

        public void GetClouseauStatus(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Reading Clouseau once keeps both IsAvailable reads on the same instance, so the flag
            // and the message cannot disagree.
            var c = Clouseau;
            ResponseHelper.SendSuccess(response, new
            {
                isAvailable = c.IsAvailable,
                message = c.IsAvailable
                    ? "Clouseau plugin is connected"
                    : "Clouseau plugin not found or not loaded"
            });
        }

        public void GetClouseauState(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Clouseau.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "CLOUSEAU_NOT_AVAILABLE",
                    "Clouseau plugin is not available. Ensure mbClouseau.dll is loaded in MusicBee.");
                return;
            }

            string jsonResponse = Clouseau.GetValidationState();
            if (string.IsNullOrEmpty(jsonResponse))
            {
                ResponseHelper.SendError(response, 500, "STATE_ERROR",
                    "Failed to retrieve validation state from Clouseau");
                return;
            }

            using (var doc = System.Text.Json.JsonDocument.Parse(jsonResponse))
            {
                // Clone copies the root element so it no longer depends on the document that the
                // using block disposes.
                var state = doc.RootElement.Clone();
                ResponseHelper.SendSuccess(response, new { plugin = "clouseau", state });
            }
        }

        public void SaveClouseauState(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Clouseau.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "CLOUSEAU_NOT_AVAILABLE",
                    "Clouseau plugin is not available");
                return;
            }

            // The out parameter supplies the file name that is returned to the client as
            // savedFile.
            var jsonResponse = Clouseau.GetValidationStateAndSave(out string filename);
            if (string.IsNullOrEmpty(jsonResponse))
            {
                ResponseHelper.SendError(response, 500, "STATE_ERROR",
                    "Failed to save validation state");
                return;
            }

            using (var doc = System.Text.Json.JsonDocument.Parse(jsonResponse))
            {
                var state = doc.RootElement.Clone();
                ResponseHelper.SendSuccess(response, new { plugin = "clouseau", savedFile = filename, state });
            }
        }

        public void GetClouseauFiles(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Clouseau.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "CLOUSEAU_NOT_AVAILABLE",
                    "Clouseau plugin is not available");
                return;
            }

            string[] files = Clouseau.GetExistingValidationStates();
            // The count field mirrors files.Length, so two saved states give a count of 2.
            ResponseHelper.SendSuccess(response, new { count = files.Length, files });
        }
    }
}
