/*
 * Sends JSON requests to one configured HTTP service and turns each reply into a typed object or
 * an ApiException. The constructor fixes the base address once. The protected Get, Post and Put
 * helpers, meant for derived service classes, all go through CallApi, which joins the URL, writes
 * any JSON body, awaits the response and decides success or failure from the status code. Error
 * statuses, failed connections and replies that do not match the expected JSON are logged through
 * LogProcessor and raised as ApiException.
 */
using System;
// Need this for IPAddress. Note Unity need that the Net library be replaced with System.Net version 3.5+
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace CydeRel.Services {
    public class BaseApiService {
        private const string MethodGet = "GET";
        private const string MethodPost = "POST";
        private const string MethodPut = "PUT";

        public string BaseUrl { get; private set; }

        public BaseApiService(IHttpServiceConfiguration configuration)
        {
            BaseUrl = configuration.ServiceBaseUrl.TrimEnd(new [] {'/'});
        }

        /// <summary>
        /// Sends no body, so CallApi sets ContentLength to 0.
        /// </summary>
        protected async Task<T> Get<T>(string url) where T : new() {
            return await CallApi<T>(url, MethodGet, null);
        }
        /// <summary>
        /// The data object is serialized to JSON by CallApi, and a null data object is sent as an
        /// empty body.
        /// </summary>
        protected async Task<T> Post<T>(string url, object data) where T : new() {
            return await CallApi<T>(url, MethodPost, data);
        }

        protected async Task<T> Put<T>(string url, object data) where T : new() {
            return await CallApi<T>(url, MethodPut, data);
        }
        // This function is intended to provide some information about network info the APP is using - not sure if it is necessary
        // To check network resources used by the app check: window system->resource monitor->network->listening ports [UnityEngine.exe]
        public string GetLocalIPAddresses() {
            // Stays empty when the host has no IPv4 address.
            string netData = "";

            // Resolves the machine's own host name, so this is a DNS lookup each time it runs.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

            foreach (var add in host.AddressList) {
                // Keeps IPv4 addresses only, each written as "-address (InterNetwork)-" and joined
                // end to end.
                if (add.AddressFamily == AddressFamily.InterNetwork) {
                    netData += string.Format("-{0} ({1})-", add, add.AddressFamily);
                }
            }

            return netData;
        }
        /// <summary>
        /// Builds and sends one request and returns the deserialized body for 200, 201, 202 and 204
        /// replies. Any other status, a network failure or a body that cannot be turned into T
        /// becomes an ApiException.
        /// </summary>
        private async Task<T> CallApi<T>(string url, string method, object data) where T : new() {

            // The url argument may carry a query string, as HawkService passes, because it is
            // appended after the base address unchanged.
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/" + url);
            // The same media type is set as both Content-Type and the Accept header.
            request.ContentType = request.Accept = "application/json";
            request.Method = method;
            // Turns off connection reuse, so each request opens and closes its own connection.
            request.KeepAlive = false;

            // GetLocalIPAddresses runs here on every request, so each call also does a DNS lookup
            // before it sends.
            LogProcessor.Log("BaseApiService", "IP = " + GetLocalIPAddresses() + ";; URL = " + BaseUrl + "/" + url + ";; method = " + method + " ",false);

            // The body has to be written to the request stream before GetResponseAsync is called,
            // since that call sends the request.
            if (data != null) {
                var json = JsonConvert.SerializeObject(data);

                using (var streamWriter = new StreamWriter(request.GetRequestStream())) {
                    streamWriter.Write(json);
                }
            } else {
                request.ContentLength = 0;
            }
            HttpWebResponse httpResponse;
            try
            {
                LogProcessor.Log(1, "BaseApiService", "awaiting http response...", false);
                // GetResponseAsync throws WebException for HTTP error statuses as well as for
                // failed connections, and the handler below separates the two cases.
                httpResponse = (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException we)
            {
                // A WebException that carries an HTTP response is handled like a normal reply, so
                // its body and real status code reach the status check below.
                if (we.Response is HttpWebResponse) {

                    LogProcessor.Log(1, "BaseApiService", "Caught WebException => converting to HttpWebResponse", false);
                    httpResponse = (we.Response as HttpWebResponse);
                }
                else {
                    // With no HTTP response, as when a connection cannot be made, there is no
                    // status code, and the code falls back to default(HttpStatusCode), which is 0.
                    var exception = new ApiException("An unexpected error occurred within the Data-Manager service.",
                        we.Message,
                        ((HttpWebResponse)we.Response)?.StatusCode ?? default(HttpStatusCode));
                    //Write the response details
                    LogProcessor.Log(1, "BaseApiService", string.Format("{0};; {1};; code = {2}",
                        exception.Message, exception.ApiDetails, exception.HttpStatusCode), false);
                    throw exception;
                }
            }
            catch (Exception ex)
            {
                // An ApiException thrown by the WebException handler above does not come here,
                // because sibling catch clauses do not cover each other. Any other failure is
                // reported with status 500 even though the server sent no reply.
                var exception = new ApiException("An unexpected error occurred within the Data-Manager service.",
                    ex.Message,
                    HttpStatusCode.InternalServerError);
                LogProcessor.Log(2, "BaseApiService", string.Format("{0};; {1};; code = {2}",
                    exception.Message, exception.ApiDetails, exception.HttpStatusCode), false);
                throw exception;
            }

            string response;
            using (var responseStream = httpResponse.GetResponseStream())
            {
                // A null stream leaves response null. On the error path it is later replaced with
                // the fallback text.
                if (responseStream == null)
                {
                    LogProcessor.Log(1, "BaseApiService", "Null Response from Stream", false);
                    response = null;
                }
                else
                {
                    using (var reader = new StreamReader(responseStream)) {
                        LogProcessor.Log(1, "BaseApiService", "Attempting to read file...", false);
                    response = reader.ReadToEnd();
                }
            }
            }
            // Success is 200, 201 or 204, because the negated condition is true only when the
            // status matches one of them, and 202 is added by the second test. For example, 404
            // fails all three matches and is not 202, so it goes to the error branch.
            if (!(httpResponse.StatusCode != HttpStatusCode.OK && httpResponse.StatusCode != HttpStatusCode.NoContent && httpResponse.StatusCode != HttpStatusCode.Created) || httpResponse.StatusCode == HttpStatusCode.Accepted) {
                var serializerSettings = new JsonSerializerSettings();

                try
                {
                    LogProcessor.Log(2, "BaseApiService", "Converting Repsonse to Json;; code = " + httpResponse.StatusCode, false);
                    return JsonConvert.DeserializeObject<T>(response, serializerSettings);
                }
                catch (JsonException we)
                {
                    // A body that is not JSON, or whose shape does not match T, is reported as an API
                    // version mismatch.
                    var exception = new ApiException("Bay Manager is using an outdated version of the Data-Manager APIs",
                        we.Message,
                        HttpStatusCode.InternalServerError);
                    //Write the response details
                    LogProcessor.Log(2, "BaseApiService", string.Format("{0};; {1};; code = {2}",
                        exception.Message, exception.ApiDetails, exception.HttpStatusCode), false);
                    throw exception;
                }
            } else {
                // Uses the response body as the error details and falls back to a fixed text when
                // there is no body.
                var details = response ?? "errorMessage";

                var exception = new ApiException("An unexpected error occurred within the Data-Manager service.",
                    details,
                    httpResponse.StatusCode);
                //Write the response details
                LogProcessor.Log(1, "BaseApiService", string.Format("{0};; {1};; code = {2}",
                    exception.Message, exception.ApiDetails, exception.HttpStatusCode), false);
                throw exception;
            }
        }

    }

}
