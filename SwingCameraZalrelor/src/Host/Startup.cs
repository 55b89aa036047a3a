/*
 * Serves an HTTP API for webcam recording, export and preview as a single OWIN middleware that
 * checks each request's exact path and method against a chain of branches. Each branch reads a
 * UTF-8 body or a query value and turns any JSON into one of the request data classes. It then
 * calls the one static WebCamController shared by all requests and writes plain text or JSON back.
 * Most branches catch exceptions and answer 400 with the exception message. The frame-image branch
 * instead polls a preview until a new frame appears or a watchdog runs out. Requests that match no
 * branch go on to the next middleware.
 */
using Microsoft.Owin;
using Newtonsoft.Json;
using Owin;
using SwingCameraZalrelor.SwingCamera;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;


namespace SwingCameraZalrelor.Host
{
    class Startup
    {
        /// <summary>
        /// One static controller, so every request and every Startup instance shares the same
        /// camera, recording and preview state, and requests handled at the same time all reach
        /// this single object.
        /// </summary>
        private static WebCamController webCamController = new WebCamController();

        private byte[] data;
        private bool newframe;

        /// <summary>
        /// Converts text to Base64 through its ASCII bytes; for example "abc" gives bytes 61 62 63
        /// (hex) and the result "YWJj".
        /// </summary>
        public static string Base64Encode(string text)
        {
            var textBytes = Encoding.ASCII.GetBytes(text);
            return Convert.ToBase64String(textBytes);
        }

        /// <summary>
        /// Reverses Base64Encode by decoding Base64 to bytes and reading them as ASCII; input that
        /// is not valid Base64 makes Convert.FromBase64String throw a FormatException.
        /// </summary>
        public static string Base64Decode(string base64)
        {
            var base64Bytes = Convert.FromBase64String(base64);
            return Encoding.ASCII.GetString(base64Bytes);
        }

        /// <summary>
        /// Configuration(IAppBuilder) is the method an OWIN host calls to build the pipeline; it
        /// adds one inline middleware that either answers a request itself or hands it on.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {
            // Use the user defined middleware
            app.Use(async (context, next) =>
            {
                // Every route compares the raw path and method with ==, which is exact and
                // case-sensitive, so "/swingcamera/status/" with a trailing slash matches no
                // branch and falls through to next().
                if (context.Request.Path.Value == @"/" && context.Request.Method == "GET")
                {
                    await context.Response.WriteAsync("Swing Camera V1.0");
                }
                // Start Recording Endpoint
                else if (context.Request.Path.Value == @"/swingcamera/startrecording" && context.Request.Method == "POST")
                {
                    try
                    {
                        var body = string.Empty;

                        // Disposing the reader also disposes the request body stream, so the whole
                        // body is read here in one call; the other POST branches repeat this
                        // pattern.
                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        // An empty body is rejected before deserialization and answered with 400
                        // and "ERROR: BadBody".
                        if (body.Equals(string.Empty))
                        {
                            context.Response.StatusCode = 400;
                            Logger.LogError("Bad Request");
                            await context.Response.WriteAsync("ERROR: BadBody");
                            return;
                        }

                        // The body is read as a StartRecordingResponse and only its BufferSeconds
                        // is used; a body of JSON null gives a null object, so reading
                        // BufferSeconds throws and the catch answers 400.
                        var query = JsonConvert.DeserializeObject<StartRecordingResponse>(body);

                        Logger.Log($"StartRecording Params: {body}");

                        // Ok is true only when StartRecording returns a Guid other than
                        // Guid.Empty; Message reads "Ok" in both cases, so a caller must test Ok
                        // to learn the outcome.
                        var recordId = webCamController.StartRecording(query.BufferSeconds);
                        var data = new
                        {
                            Ok = Guid.Empty != recordId,
                            RecordId = recordId,
                            Message = "Ok"
                        };
                        var response = JsonConvert.SerializeObject(data, Formatting.None);

                        Logger.Log($"StartgRecording response: {response}");

                        await context.Response.WriteAsync(response);
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/stoprecording" && context.Request.Method == "POST")
                {
                    // Reads the body the same way as start-recording; the decoded StopRequestData
                    // supplies the record id, buffer seconds and impact time.
                    var body = string.Empty;

                    using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                    {
                        body = await reader.ReadToEndAsync();
                    }

                    if (body.Equals(string.Empty))
                    {
                        context.Response.StatusCode = 400;
                        Logger.LogError($"StopRecording Bad Request: Empty");
                        await context.Response.WriteAsync("ERROR: BadBody");
                        return;
                    }

                    var stopData = JsonConvert.DeserializeObject<StopRequestData>(body);

                    Logger.Log($"StopRecording Params: {body}");

                    // The last argument passed from this route is always false, and the "OK" reply
                    // does not depend on anything StopRecording returns.
                    webCamController.StopRecording(stopData.RecordId, stopData.BufferSeconds, stopData.ImpactTime, false);

                    await context.Response.WriteAsync("OK");

                }
                else if (context.Request.Path.Value == @"/swingcamera/devices" && context.Request.Method == "GET")
                {
                    try
                    {
                        // Each device's Name and Moniker are logged one line at a time before the
                        // whole list is serialized as a JSON array.
                        var deviceList = webCamController.DeviceList;

                        foreach (var item in deviceList)
                        {
                            Logger.Log($"Name: {item.Name} -- Moniker: {item.Moniker}");
                        }

                        string response = JsonConvert.SerializeObject(deviceList, Formatting.None);

                        context.Response.ContentType = "application/json; charset=utf-8";

                        await context.Response.WriteAsync(response);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"GetDevices Error: {ex}");
                        context.Response.StatusCode = 400;
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/activate" && context.Request.Method == "POST")
                {
                    try
                    {
                        var body = string.Empty;

                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        Logger.Log($"ActiveSlots: {body}");

                        // The body must be a JSON array of strings, for example ["cam1","cam2"]; a
                        // body of JSON null gives null and is turned into a 400 by the throw
                        // below.
                        var activeSlots = JsonConvert.DeserializeObject<List<string>>(body);

                        if (activeSlots != null)
                        {
                            // Builds a text reply with one line for each item that
                            // ActivateMultipleCameras returns: if it returns A and B, the body is
                            // "Activated successfully:\nA\nB\n".
                            var result = $"Activated successfully:\n";
                            var activated = webCamController.ActivateMultipleCameras(activeSlots);
                            foreach (var item in activated)
                            {
                                result += $"{item}\n";
                            }

                            await context.Response.WriteAsync(result);
                        }
                        else
                        {
                            throw new Exception("Parameters cannot be null");
                        }
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                // Export video endpoint
                else if (context.Request.Path.Value == @"/swingcamera/video/export" && context.Request.Method == "POST")
                {
                    try
                    {
                        var body = string.Empty;

                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        var data = JsonConvert.DeserializeObject<VideoRequestData>(body);

                        // Moniker and Uri must both be non-empty. RecordId is not checked, so an
                        // omitted one reaches ExportVideo as Guid.Empty.
                        if (data != null && !string.IsNullOrEmpty(data.Moniker) && !string.IsNullOrEmpty(data.Uri))
                        {
                            webCamController.ExportVideo(data.RecordId, data.Uri, data.Moniker);
                        }
                        else
                        {
                            throw new Exception("Request contains null values");
                        }

                        // Index plays no part in the export call and is only echoed back together
                        // with Uri.
                        string response = JsonConvert.SerializeObject(new { Index = data.Index, Uri = data.Uri, Message = "Video Exported" }, Formatting.None);

                        await context.Response.WriteAsync(response);
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        Logger.LogError($"ExportVideo: {ex}");
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/status" && context.Request.Method == "GET")
                {
                    try
                    {
                        // The status object from the controller is serialized as it is, and any
                        // exception it raises is answered with 400.
                        string response = JsonConvert.SerializeObject(webCamController.GetStatus());

                        context.Response.ContentType = "application/json; charset=utf-8";

                        await context.Response.WriteAsync(response);
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/recordfinished" && context.Request.Method == "GET")
                {
                    try
                    {
                        // The record id comes from the query string, as in ?recordId=<guid>. A
                        // missing value makes Guid.Parse throw ArgumentNullException and a
                        // malformed one FormatException, and the catch answers both with 400.
                        var query = context.Request.Query;
                        
                        var recordId = query["recordId"];
                        var finished = webCamController.IsRecordFinished(Guid.Parse(recordId));

                        string response = JsonConvert.SerializeObject(new {RecordFinished = finished});

                        context.Response.ContentType = "application/json; charset=utf-8";

                        await context.Response.WriteAsync(response);
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                // Play Video Endpoint
                else if (context.Request.Path.Value == @"/swingcamera/playurl" && context.Request.Method == "POST")
                {
                    try
                    {
                        var body = string.Empty;

                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        var data = JsonConvert.DeserializeObject<VideoRequestData>(body);

                        string response = "";

                        if (data != null)
                        {
                            // GetPlayVideoUrl returns a URL and a duration as a tuple; a null or
                            // empty URL is treated as failure, and the duration is then not used.
                            var (url, duration) = webCamController.GetPlayVideoUrl(data.RecordId, data.Moniker);

                            if (!string.IsNullOrEmpty(url))
                            {
                                response = JsonConvert.SerializeObject(new { VideoUrl = url, VideoDuration = duration });
                                context.Response.ContentType = "application/json; charset=utf-8";

                                await context.Response.WriteAsync(response);
                            }
                            else
                            {
                                // The error is logged first and then thrown, so the catch below
                                // answers 400 with the same text.
                                var errorMessage = $"Cannot create video url";
                                Logger.LogError(errorMessage);
                                throw new Exception(errorMessage);
                            }
                        }
                        else
                        {
                            var errorMessage = $"Request data cannot be null";
                            Logger.LogError(errorMessage);
                            throw new Exception(errorMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                // Set Uri
                else if (context.Request.Path.Value == @"/swingcamera/uri" && context.Request.Method == "POST")
                {
                    try
                    {
                        var body = string.Empty;

                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        var data = JsonConvert.DeserializeObject<VideoRequestData>(body);

                        // Both values are URL-decoded before they are stored, so callers may send
                        // them percent-encoded; for example "C%3A%5Cvideos" becomes "C:\videos",
                        // and a '+' becomes a space.
                        if (data != null)
                        {
                            webCamController.SetVideoBaseUri(HttpUtility.UrlDecode(data.Uri), HttpUtility.UrlDecode(data.ConverterPath));
                        }

                        // The echo uses data.Uri as received, not the decoded form; if the body
                        // deserialized to null, this access throws and the catch answers 400.
                        string response = JsonConvert.SerializeObject(new { VideoUri = data.Uri});

                        Logger.Log("SetUri: Success");

                        context.Response.ContentType = "application/json; charset=utf-8";

                        await context.Response.WriteAsync(response);
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        Logger.LogError($"SetUris: {ex}");
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/process" && context.Request.Method == "GET")
                {
                    try
                    {
                        // Reports the operating-system process id of the process that runs this
                        // host.
                        var id = Process.GetCurrentProcess().Id;

                        var response = JsonConvert.SerializeObject(new { PID = id });

                        context.Response.ContentType = "application/json; charset=utf-8";

                        await context.Response.WriteAsync(response);
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        Logger.LogError($"Process: {ex}");
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/reset" && context.Request.Method == "POST")
                {
                    try
                    {
                        var body = string.Empty;

                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        // Here an empty body raises an exception, so the shared catch gives the
                        // 400, whereas the recording routes write their 400 directly.
                        if (string.IsNullOrEmpty(body))
                        {
                            throw new Exception("The request not contain data");
                        }

                        var resetData = JsonConvert.DeserializeObject<ResetRequestData>(body);

                        // Only RecordId is taken from the reset body.
                        webCamController.Reset(resetData.RecordId);

                        await context.Response.WriteAsync("OK");
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        Logger.LogError($"Process: {ex}");
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/release" && context.Request.Method == "GET")
                {
                    try
                    {
                        webCamController.ReleaseDevices();
                        await context.Response.WriteAsync("OK");
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        Logger.LogError($"Process: {ex}");
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/stream" && context.Request.Method == "GET")
                {
                    var response = context.Response;
                    // The text/event-stream content type makes the reply a server-sent event
                    // stream that stays open while the loop below writes.
                    response.Headers.Add("Content-Type", new[] { "text/event-stream" });
                    int x = 0;
                    // The loop has no exit condition of its own. Each pass writes one event,
                    // flushes so the client gets it at once, waits one second and increments x.
                    while (true)
                    {
                        // Each message ends with two carriage returns, which the event-stream
                        // format reads as a blank line that closes one event; for x = 3 the data
                        // line reads "Middleware 3 at" followed by the local time.
                        string msg = $"data: Middleware {x} at {DateTime.Now}\r\r";
                        byte[] buffer = Encoding.UTF8.GetBytes(msg);
                        await response.WriteAsync(buffer);
                        await response.Body.FlushAsync();
                        await Task.Delay(1000);
                        x++;
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/start-preview" && context.Request.Method == "POST")
                {
                    try
                    {
                        var body = string.Empty;

                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        StartPreviewRequestParam data = JsonConvert.DeserializeObject<StartPreviewRequestParam>(body);

                        var moniker = data.Moniker;

                        Logger.Log($"Start Preview Hash: {moniker.GetHashCode()} -- Moniker: {moniker}");

                        // CreatePreview is awaited, and a null result is answered with status 500
                        // and names the moniker.
                        var devicePreview = await webCamController.CreatePreview(moniker);

                        if ( devicePreview == null)
                        {
                            context.Response.StatusCode = 500;
                            await context.Response.WriteAsync($"Error: Could not create a preview using moniker: [{moniker}]");
                        }
                        else
                        {
                            await context.Response.WriteAsync("Preview successfully created");
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch leaves the status code unchanged and writes the full
                        // exception text, stack trace included, instead of only the message.
                        Logger.Log($"Exception: {ex}");
                        await context.Response.WriteAsync($"Error: {ex}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/stop-preview" && context.Request.Method == "POST")
                {
                    try
                    {
                        var body = string.Empty;

                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        var data = JsonConvert.DeserializeObject<StartPreviewRequestParam>(body);

                        var moniker = data.Moniker;

                        Logger.Log($"Stop Preview Hash: {moniker.GetHashCode()} -- Moniker: {moniker}");

                        // StopPreview reports success as a bool, and false is answered with 500
                        // naming the moniker.
                        if (webCamController.StopPreview(moniker))
                        {
                            await context.Response.WriteAsync($"Preview successfully stpped");
                        }
                        else
                        {
                            context.Response.StatusCode = 500;
                            await context.Response.WriteAsync($"Error: Could not stop a preview using moniker: [{moniker}]");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"Exception: {ex}");
                        await context.Response.WriteAsync($"Error: {ex}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/frame-image" && context.Request.Method == "POST")
                {
                    try
                    {
                        var body = string.Empty;

                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        IOwinResponse response = context.Response;



                        var data = JsonConvert.DeserializeObject<StartPreviewRequestParam>(body);

                        var moniker = data.Moniker;

                        // GetPreview returns null when it has no preview for this moniker; the
                        // error text is then written with the status left at its default of 200.
                        DevicePreview preview = webCamController.GetPreview(moniker);

                        if (preview == null)
                        {
                            Logger.LogError($"Error: Could not find the moniker: {moniker}");
                            await context.Response.WriteAsync("Error: Could not find the moniker");
                            return;
                        }

                        // Waits for one fresh frame by polling every 10 ms for at most 200 passes.
                        // If no frame arrives, watchdog reaches 200 after about 200 × 10 ms = 2 s
                        // and the loop ends.
                        int watchdog = 0;
                        
                        while (true)
                        {
                            if (preview.IsNewFrame)
                            {
                                // The new-frame flag is cleared before Data is read, so a later
                                // request waits for a later frame; if Data is null, the loop goes
                                // on polling instead of replying.
                                preview.ResetNewFrame();

                                if (preview.Data != null)
                                {
                                    // The frame bytes are sent as Base64 text ending in two
                                    // carriage returns, and Data is cleared once it has been
                                    // encoded.
                                    string base64 = Convert.ToBase64String(preview.Data);

                                    preview.ResetData();

                                    await response.WriteAsync(base64 + "\r\r");

                                    return;
                                }
                            }

                            // Leaving through Finished or through the watchdog writes nothing, so
                            // the reply is an empty body with status 200.
                            if (preview.Finished || watchdog >= 200)
                            {
                                break;
                            }

                            watchdog++;
                            await Task.Delay(10);
                        }

                        
                    }
                    catch (Exception ex)
                    {
                        // Exceptions in this branch are only logged, and no error text is written
                        // to the response.
                        Logger.Log($"Exception: {ex}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/stop-stream" && context.Request.Method == "POST")
                {
                    try
                    {
                        Logger.Log("Stop Stream");

                        var body = string.Empty;

                        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                        {
                            body = await reader.ReadToEndAsync();
                        }

                        // The moniker comes from a VideoRequestData body, and the bool from
                        // StopPreview is ignored, so the reply is "OK" whether or not a preview
                        // was stopped.
                        var data = JsonConvert.DeserializeObject<VideoRequestData>(body);

                        var moniker = data.Moniker;

                        webCamController.StopPreview(moniker);

                        await context.Response.WriteAsync("OK");
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;

                        Logger.LogError($"Exception: {ex}");
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else if (context.Request.Path.Value == @"/swingcamera/test" && context.Request.Method == "GET")
                {
                    try
                    {
                        // Runs the controller's TestParallelTasks synchronously and answers OK
                        // once the call returns.
                        webCamController.TestParallelTasks();

                        await context.Response.WriteAsync("OK");
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;

                        Logger.LogError($"Process: {ex}");
                        await context.Response.WriteAsync($"ERROR: {ex.Message}");
                    }
                }
                else
                {
                    // Any path or method not matched above is handed to the next middleware in the
                    // OWIN pipeline.
                    await next();
                }
            });
        }
    }
}
