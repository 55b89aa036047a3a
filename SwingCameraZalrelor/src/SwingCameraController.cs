/*
 * Exposes the camera service over HTTP through a Web API controller. A single static
 * WebCamController is shared by every request. It handles activating cameras, listing devices,
 * serving preview frames, setting the output and ffmpeg folders, and starting and stopping
 * recordings. Most actions catch exceptions and return an error string instead of failing the
 * request. Every result is returned as a string, and some of those strings hold JSON.
 */
using Newtonsoft.Json;
using SwingCameraZalrelor.Host;
using SwingCameraZalrelor.SwingCamera;
using System;
using System.Collections.Generic;
using System.Web.Http;

namespace SwingCameraZalrelor
{

    public class SwingCameraController : ApiController
    {
        /// <summary>
        /// Static, so cameras and recording state persist between requests even though Web API
        /// creates a new controller for each request.
        /// </summary>
        private static WebCamController _webCamController = new WebCamController();

        [HttpPost]
        public string Activate(List<string> activateMultipleCams)
        {
            try
            {
                var text = "Activated successfully:\n";
                // Each returned entry becomes one line after the header.
                foreach (var item in _webCamController.ActivateMultipleCameras(activateMultipleCams))
                {
                    text += item + "\n";
                }

                return text;
            }
            catch (System.Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }

        /// <summary>
        /// Gets the available connected cameras
        /// </summary>
        [HttpGet]
        public WebCamClient[] Devices()
        {
            Logger.Log("Get Devices");
            return _webCamController.DeviceList;
        }


        [HttpGet]
        [Route("swingcamera/frame-image/{moniker}")]
        public string GetImageFrame(string moniker)
        {
            try
            {
                // The route segment is the Base64 of the moniker's ASCII bytes. Invalid Base64
                // throws into the catch and the request returns Error.
                moniker = Base64Decode(moniker);
                var previewDevice = _webCamController.GetPreview(moniker);

                if (previewDevice == null)
                    return "Error: Could not find the moniker";


                int i = 0;
                // Loops without pausing until a fresh frame arrives or the preview is finished.
                // Clearing the flag and the data consumes the frame, so each JPEG is returned to
                // only one caller.
                while (true)
                {
                    if (previewDevice.IsNewFrame)
                    {
                        previewDevice.ResetNewFrame();
                        if (previewDevice.Data != null)
                        {
                            var array = Convert.ToBase64String(previewDevice.Data);
                            previewDevice.ResetData();

                            // Base64 JPEG text followed by two carriage returns.
                            var res = array + "\r\r";
                            return res;
                        }
                    }

                    if (previewDevice.Finished)
                        break;

                    i++;
                }

                return "";
            }
            catch (Exception ex)
            {
                Logger.Log($"Exception: {ex}");
                return "Error";

            }
        }

        [HttpPost]
        public string StartRecording([FromBody]StartRecordingResponse recordingResponse)
        {
            try
            {
                Logger.Log("StartRecording");
                // Returns JSON holding true, the record id and Ok.
                var recordId = _webCamController.StartRecording(recordingResponse.BufferSeconds);
                var response = JsonConvert.SerializeObject(new ResponseModel<bool, Guid, string>(true, recordId, "Ok"), Formatting.None);
                Logger.Log("StartgRecording response: " + response);
                return response;

            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
        }


        [HttpPost]
        public string StopRecording(StopRequestData recordingResponse)
        {
            Logger.Log("StopRecording");
            // Exceptions are not caught here, so they reach Web API as an error response.
            _webCamController.StopRecording(
                recordingResponse.RecordId,
                recordingResponse.BufferSeconds,
                recordingResponse.ImpactTime);
            return "OK";
        }

        [HttpPost]
        public string BaseUri(VideoRequestData videoRequestData)
        {
            try
            {
                // Both values are URL-decoded before use, while the response echoes the Uri
                // exactly as received.
                _webCamController.SetVideoBaseUri(System.Web.HttpUtility.UrlDecode(videoRequestData.Uri), System.Web.HttpUtility.UrlDecode(videoRequestData.ConverterPath));
                var uri = JsonConvert.SerializeObject(new
                { success = videoRequestData.Uri });
                Logger.Log("SetUri: Success");
                return uri;
            }
            catch (Exception ex)
            {
                Logger.LogError($"SetUris: {ex}");

                return "ERROR: " + ex.Message;
            }
        }

        public static string Base64Encode(string text)
        {
            // ASCII encoding replaces non-ASCII characters with '?', so encoding and decoding only
            // round-trip monikers that are pure ASCII.
            var plainTextBytes = System.Text.Encoding.ASCII.GetBytes(text);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64);
            return System.Text.Encoding.ASCII.GetString(base64EncodedBytes);
        }
    }
}
