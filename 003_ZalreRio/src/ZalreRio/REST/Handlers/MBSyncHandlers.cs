/*
 * Turns JSON HTTP requests into calls on the injected sync API and writes the outcome back as a
 * JSON reply. Each handler reads the body as a string-keyed dictionary and answers 400 when the
 * body is absent or lacks "filename". Otherwise it forwards the values to the matching Sync_
 * method and echoes the filename plus the result or success flag. The end handlers also pass a
 * success flag and error text, and any exception in these steps becomes a 500 reply carrying its
 * message. The handlers share only the API reference set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ZalreRio.Core;

namespace ZalreRio.REST.Handlers
{
    /// <summary>
    /// Handlers for MusicBee device sync operations
    /// Allows external apps to coordinate with MusicBee's iPod/device sync system
    /// </summary>
    public class MBSyncHandlers
    {
        /// <summary>
        /// Set once in the constructor and never null afterward, so the handlers call it without
        /// checks.
        /// </summary>
        private readonly IMusicBeeApi _api;

        public MBSyncHandlers(IMusicBeeApi api)
        {
            // Failing at construction makes a missing API surface immediately rather than as a 500
            // on the first request.
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        /// <summary>
        /// Called before copying a file to device
        /// </summary>
        public void FileStart(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                if (body == null || !body.ContainsKey("filename"))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing 'filename' parameter");
                    return;
                }

                // A key present with a JSON null value makes ToString throw; the catch below then
                // answers with 500 rather than 400.
                var filename = body["filename"].ToString();
                // The API's return value is passed back unchanged under "result", so callers see
                // whatever the API decided for this file.
                var result = _api.Sync_FileStart(filename);

                ResponseHelper.SendSuccess(response, new
                {
                    filename = filename,
                    result = result
                });
            }
            catch (Exception ex)
            {
                // The exception object goes to SendError along with its message; this catch also
                // covers failures while reading the body.
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// Called after copying a file to device completes (or fails)
        /// </summary>
        public void FileEnd(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                if (body == null || !body.ContainsKey("filename"))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing 'filename' parameter");
                    return;
                }

                var filename = body["filename"].ToString();
                // A missing "success" key counts as failure; for example a body of only
                // {"filename":"a.mp3"} sends false to the API.
                var success = body.ContainsKey("success") && ResponseHelper.ToBool(body["success"]);
                // Both an absent key and a null value become an empty string, so the API never
                // receives null error text.
                var errorMessage = body.ContainsKey("errorMessage") ? body["errorMessage"]?.ToString() ?? "" : "";

                _api.Sync_FileEnd(filename, success, errorMessage);

                // Only the filename and the resolved success flag are echoed; the error text is
                // not.
                ResponseHelper.SendSuccess(response, new
                {
                    filename = filename,
                    success = success
                });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// Called before deleting a file from device
        /// </summary>
        public void FileDeleteStart(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                if (body == null || !body.ContainsKey("filename"))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing 'filename' parameter");
                    return;
                }

                var filename = body["filename"].ToString();
                // Same request shape and 400 rule as FileStart; only the API call differs.
                var result = _api.Sync_FileDeleteStart(filename);

                ResponseHelper.SendSuccess(response, new
                {
                    filename = filename,
                    result = result
                });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }

        /// <summary>
        /// Called after deleting a file from device completes
        /// </summary>
        public void FileDeleteEnd(HttpListenerRequest request, HttpListenerResponse response)
        {
            try
            {
                var body = ResponseHelper.ReadJson<Dictionary<string, object>>(request);
                if (body == null || !body.ContainsKey("filename"))
                {
                    ResponseHelper.SendError(response, 400, "INVALID_REQUEST", "Missing 'filename' parameter");
                    return;
                }

                var filename = body["filename"].ToString();
                // Same defaults as in FileEnd: no "success" key means false, and an absent or null
                // "errorMessage" means "".
                var success = body.ContainsKey("success") && ResponseHelper.ToBool(body["success"]);
                var errorMessage = body.ContainsKey("errorMessage") ? body["errorMessage"]?.ToString() ?? "" : "";

                _api.Sync_FileDeleteEnd(filename, success, errorMessage);

                // As in FileEnd, the reply carries no API result, only the echoed inputs.
                ResponseHelper.SendSuccess(response, new
                {
                    filename = filename,
                    success = success
                });
            }
            catch (Exception ex)
            {
                ResponseHelper.SendError(response, 500, "INTERNAL_ERROR", ex.Message, ex);
            }
        }
    }
}
