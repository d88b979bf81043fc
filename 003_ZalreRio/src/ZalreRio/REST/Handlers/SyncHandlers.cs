/*
 * Exposes a sync module over HTTP. Each public handler takes an HttpListener response, and
 * sometimes the request, then validates query or JSON body input, calls one method on the injected
 * IMBXSyncApi and writes either the result or an error through ResponseHelper. The injected API is
 * the only state the handlers share. Every handler except GetStatus first checks IsAvailable and
 * answers 503 before reading the request. StartSync, PullFiles and PushFiles share one read,
 * deserialize and validate sequence, and the last two differ only in forcing the direction.
 */
#nullable disable
namespace ZalreRio.REST.Handlers
{
    using System;
    using System.Net;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using ZalreRio.Core;

    public class SyncHandlers
    {
        /// <summary>
        /// Sole dependency and the only state held. It is set once in the constructor and never
        /// replaced, so all handlers on one instance talk to the same sync API.
        /// </summary>
        private readonly ZalreRio.Core.IMBXSyncApi _syncApi;

        public SyncHandlers(ZalreRio.Core.IMBXSyncApi syncApi)
        {
            // Failing at construction keeps every handler free of null checks on the API. A null
            // argument throws here instead of as a NullReferenceException on the first request.
            this._syncApi = syncApi ?? throw new ArgumentNullException(nameof(syncApi));
        }

        /// <summary>
        /// GET /sync/status - Get current sync status
        /// </summary>
        public void GetStatus(System.Net.HttpListenerResponse response)
        {
            // No IsAvailable check runs first, so this call reaches the sync API whatever
            // availability it reports. Whatever SyncStatus comes back is sent as the success
            // payload.
            ZalreRio.Core.SyncStatus result = this._syncApi.GetStatus();

            ResponseHelper.SendSuccess(response, result);
        }

        /// <summary>
        /// GET /sync/peers - List known peers
        /// </summary>
        public void GetPeers(System.Net.HttpListenerResponse response)
        {
            // Check if sync API is available
            if (!this._syncApi.IsAvailable)
            {
                // Returning right after the error ensures the peer list is never requested while
                // the module reports itself unavailable.
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "MBXS sync module is not available", false);
                return;
            }

            ZalreRio.Core.PeerInfo[] peers = this._syncApi.GetPeers();

            // Wraps the array with its length, so three peers produce count 3 alongside the same
            // three entries.
            var result = new
            {
                count = peers.Length,
                peers = peers
            };

            ResponseHelper.SendSuccess(response, result);
        }

        /// <summary>
        /// Handles the same response shape as GetPeers but calls DiscoverPeers, so the listed peers
        /// come from a discovery run rather than the known list.
        /// </summary>
        public void DiscoverPeers(System.Net.HttpListenerResponse response)
        {
            // Check if sync API is available
            if (!this._syncApi.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "MBXS sync module is not available", false);
                return;
            }

            ZalreRio.Core.PeerInfo[] peers = this._syncApi.DiscoverPeers();

            var result = new
            {
                count = peers.Length,
                peers = peers
            };

            ResponseHelper.SendSuccess(response, result);
        }

        /// <summary>
        /// GET /sync/delta?peerId={id}&since={timestamp} - Get delta sync info
        /// </summary>
        public void GetDelta(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
        {
            // Check if sync API is available
            if (!this._syncApi.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "MBXS sync module is not available", false);
                return;
            }

            // Both values come from the raw URL query. A missing key yields null, which the checks
            // below treat the same as an empty value.
            string peerId = System.Web.HttpUtility.ParseQueryString(request.Url.Query)["peerId"];
            string sinceStr = System.Web.HttpUtility.ParseQueryString(request.Url.Query)["since"];

            // peerId is checked before since, so a request with a bad since and no peerId reports
            // the peerId error.
            if (string.IsNullOrEmpty(peerId))
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    "peerId query parameter is required", false);
                return;
            }

            // With no since parameter, DateTime.MinValue is passed on. For example, "?peerId=a"
            // asks for the delta from the earliest possible time.
            DateTime since = DateTime.MinValue;
            if (!string.IsNullOrEmpty(sinceStr))
            {
                // TryParse writes its out value even on failure, but a failed parse returns at
                // once, so that value is never used.
                if (!DateTime.TryParse(sinceStr, out since))
                {
                    ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                        "Invalid since timestamp. Use ISO 8601 format.", false);
                    return;
                }
            }

            // Only reached with a non-empty peerId and either a parsed timestamp or MinValue.
            ZalreRio.Core.DeltaInfo result = this._syncApi.GetDelta(peerId, since);

            ResponseHelper.SendSuccess(response, result);
        }

        /// <summary>
        /// GET /sync/operations - List recent sync operations
        /// </summary>
        public void GetOperations(System.Net.HttpListenerResponse response)
        {
            // Check if sync API is available
            if (!this._syncApi.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "MBXS sync module is not available", false);
                return;
            }

            ZalreRio.Core.SyncOperation[] operations = this._syncApi.GetOperations();

            var result = new
            {
                count = operations.Length,
                operations = operations
            };

            ResponseHelper.SendSuccess(response, result);
        }

        /// <summary>
        /// GET /sync/operations/:id - Get specific operation status
        /// </summary>
        public void GetOperation(string syncId, System.Net.HttpListenerResponse response)
        {
            // Check if sync API is available
            if (!this._syncApi.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "MBXS sync module is not available", false);
                return;
            }

            // Only an empty or null id is rejected here. Any other string goes to the API, and an
            // unknown id is expected to come back as null.
            if (string.IsNullOrEmpty(syncId))
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    "syncId is required", false);
                return;
            }

            ZalreRio.Core.SyncOperation operation = this._syncApi.GetOperation(syncId);

            // A null result becomes a not-found response naming the requested path, for example
            // "/sync/operations/abc" for id "abc".
            if (operation == null)
            {
                ResponseHelper.SendNotFound(response, $"/sync/operations/{syncId}");
                return;
            }

            ResponseHelper.SendSuccess(response, operation);
        }

        /// <summary>
        /// POST /sync/start - Start a general sync operation (pull or push)
        /// </summary>
        public void StartSync(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
        {
            // Check if sync API is available
            if (!this._syncApi.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "MBXS sync module is not available", false);
                return;
            }

            ZalreRio.Core.StartSyncRequest syncRequest;
            try
            {
                // The reader is given a one-megabyte limit (1024 * 1024 bytes). Any exception from
                // reading or from JSON parsing lands in the catch below and becomes a 400 that
                // carries the exception message.
                string body = ResponseHelper.ReadRequestBody(request, 1024 * 1024);
                // An empty body maps to null instead of being parsed, so it falls through to the
                // "peerId is required" error rather than a parse error.
                syncRequest = string.IsNullOrEmpty(body) ? null :
                    JsonSerializer.Deserialize<ZalreRio.Core.StartSyncRequest>(body, ZalreRio.Core.JsonOptions.Read);
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    $"Invalid request body: {ex.Message}", false);
                return;
            }

            // The null check must come first, because PeerId is read from the same object and a
            // null request would throw here.
            if (syncRequest == null || string.IsNullOrEmpty(syncRequest.PeerId))
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    "peerId is required", false);
                return;
            }

            // Default direction to "pull" if not specified
            if (string.IsNullOrEmpty(syncRequest.Direction))
            {
                syncRequest.Direction = "pull";
            }

            // The comparison is ordinal and case-sensitive, so "Pull" or "PUSH" is rejected even
            // though they differ only in case. A missing direction never reaches this check as
            // empty, because it was defaulted to "pull" above.
            if (syncRequest.Direction != "pull" && syncRequest.Direction != "push")
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    "direction must be 'pull' or 'push'", false);
                return;
            }

            // Default mode if not specified
            if (string.IsNullOrEmpty(syncRequest.Mode))
            {
                syncRequest.Mode = "mirror";
            }

            // The mode default is applied before this check, so only explicitly supplied values
            // can fail. For example, "full" fails, while an omitted mode becomes "mirror" and
            // passes.
            if (syncRequest.Mode != "mirror" && syncRequest.Mode != "selective")
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    "mode must be 'mirror' or 'selective'", false);
                return;
            }

            // Folders are required only in selective mode. For example,
            // {"peerId":"a","mode":"selective"} gets direction "pull" and then fails here because
            // Folders is null.
            if (syncRequest.Mode == "selective")
            {
                if (syncRequest.Folders == null || syncRequest.Folders.Length == 0)
                {
                    ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                        "folders array required for selective mode", false);
                    return;
                }
            }

            // The deserialized object is passed on with its defaults already written into it, so
            // the API sees the final direction and mode values.
            ZalreRio.Core.SyncOperation operation = this._syncApi.StartSync(syncRequest);

            // A null operation is reported as a server error (500) rather than a client error,
            // since the input has already passed validation.
            if (operation == null)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR",
                    "Failed to start sync operation", false);
                return;
            }

            ResponseHelper.SendSuccess(response, operation);
        }

        /// <summary>
        /// Reads a JSON body that must name a SyncId and asks the API to stop that operation.
        /// </summary>
        public void StopSync(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
        {
            // Check if sync API is available
            if (!this._syncApi.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "MBXS sync module is not available", false);
                return;
            }

            ZalreRio.Core.StopSyncRequest stopRequest;
            try
            {
                string body = ResponseHelper.ReadRequestBody(request, 1024 * 1024);
                stopRequest = string.IsNullOrEmpty(body) ? null :
                    JsonSerializer.Deserialize<ZalreRio.Core.StopSyncRequest>(body, ZalreRio.Core.JsonOptions.Read);
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    $"Invalid request body: {ex.Message}", false);
                return;
            }

            // As in StartSync, an empty body arrives as null and is reported as a missing syncId.
            if (stopRequest == null || string.IsNullOrEmpty(stopRequest.SyncId))
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    "syncId is required", false);
                return;
            }

            // Whatever StopSync returns is sent back as the stopped flag inside a success
            // response, so false still produces a success response.
            bool result = this._syncApi.StopSync(stopRequest.SyncId);

            var responseData = new
            {
                stopped = result
            };

            ResponseHelper.SendSuccess(response, responseData);
        }

        /// <summary>
        /// Starts a sync with the direction fixed to "pull". It uses the same body handling as
        /// StartSync.
        /// </summary>
        public void PullFiles(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
        {
            // Check if sync API is available
            if (!this._syncApi.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "MBXS sync module is not available", false);
                return;
            }

            ZalreRio.Core.StartSyncRequest syncRequest;
            try
            {
                string body = ResponseHelper.ReadRequestBody(request, 1024 * 1024);
                syncRequest = string.IsNullOrEmpty(body) ? null :
                    JsonSerializer.Deserialize<ZalreRio.Core.StartSyncRequest>(body, ZalreRio.Core.JsonOptions.Read);
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    $"Invalid request body: {ex.Message}", false);
                return;
            }

            if (syncRequest == null || string.IsNullOrEmpty(syncRequest.PeerId))
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    "peerId is required", false);
                return;
            }

            // Force pull direction
            syncRequest.Direction = "pull";

            // Default mode if not specified
            if (string.IsNullOrEmpty(syncRequest.Mode))
            {
                // Direction is overwritten unconditionally above, so a body that says "push" still
                // produces a pull. Only the mode is defaulted here, and no mirror/selective or
                // folders check runs before the API call.
                syncRequest.Mode = "mirror";
            }

            ZalreRio.Core.SyncOperation operation = this._syncApi.StartSync(syncRequest);

            if (operation == null)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR",
                    "Failed to start pull operation", false);
                return;
            }

            ResponseHelper.SendSuccess(response, operation);
        }
        /// <summary>
        /// Mirrors PullFiles with the direction fixed to "push", overriding any direction in the
        /// body.
        /// </summary>
        public void PushFiles(System.Net.HttpListenerRequest request, System.Net.HttpListenerResponse response)
        {
            // Check if sync API is available
            if (!this._syncApi.IsAvailable)
            {
                ResponseHelper.SendError(response, 503, "SERVICE_UNAVAILABLE",
                    "MBXS sync module is not available", false);
                return;
            }

            ZalreRio.Core.StartSyncRequest syncRequest;
            try
            {
                string body = ResponseHelper.ReadRequestBody(request, 1024 * 1024);
                syncRequest = string.IsNullOrEmpty(body) ? null :
                    JsonSerializer.Deserialize<ZalreRio.Core.StartSyncRequest>(body, ZalreRio.Core.JsonOptions.Read);
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    $"Invalid request body: {ex.Message}", false);
                return;
            }

            if (syncRequest == null || string.IsNullOrEmpty(syncRequest.PeerId))
            {
                ResponseHelper.SendError(response, 400, "BAD_REQUEST",
                    "peerId is required", false);
                return;
            }

            // Force push direction
            syncRequest.Direction = "push";

            // Default mode if not specified
            if (string.IsNullOrEmpty(syncRequest.Mode))
            {
                syncRequest.Mode = "mirror";
            }

            // The request goes to the same StartSync API call used by the other start handlers, so
            // the only difference from a general start is the forced direction. A null operation
            // is reported as a 500 error.
            ZalreRio.Core.SyncOperation operation = this._syncApi.StartSync(syncRequest);

            if (operation == null)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR",
                    "Failed to start push operation", false);
                return;
            }

            ResponseHelper.SendSuccess(response, operation);
        }
    }
}
