/*
 * Runs the calibration system against a test rig and the HTTP service against a local
 * HttpListener. One test counts the rig device's 0x0203 requests across three refreshes and
 * expects only one more. Another resets the calibration process and selects the same serial again.
 * The last answers an API call itself and checks the request headers and the ApiException that a
 * 404 produces.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CydeRel.Services;
using Xunit;

namespace DeviceNet.Tests
{
    public class CalibrationSystemTests
    {
        private class Endpoint : IHttpServiceConfiguration
        {
            public string ServiceBaseUrl { get; set; }
        }

        [Fact]
        public void Refreshes_asked_for_during_a_refresh_are_skipped()
        {
            using var rig = new Rig(falcon: false);
            // The 0x0203 ids the device has already received form the baseline, so only requests
            // caused by these refreshes are measured; shown counts calls of OnDisplayDevices.
            int versionRequests = rig.Device.Received.Count(id => id == 0x0203), shown = 0;
            CalibrationMediator.OnDisplayDevices = () => shown++;

            // The first holds the gate while it discovers; the two after it find it held.
            for (int i = 0; i < 3; i++)
            {
                var call = Task.Run(rig.System.RefreshDevicesCommand);
                Rig.Until(() => call.IsCompleted);
            }
            // Waiting for three displays means every call, skipped ones included, has reached
            // OnDisplayDevices before the requests are counted.
            Rig.Until(() => shown == 3);

            // Three refreshes yield a single new 0x0203 request, so the second and third sent
            // none.
            Assert.Equal(versionRequests + 1, rig.Device.Received.Count(id => id == 0x0203));
        }

        [Fact]
        public void The_same_device_can_be_selected_again_after_a_reset()
        {
            using var rig = new Rig(falcon: false);
            rig.System.SetDeviceCommand(Rig.Serial);
            rig.System.ResetCalibrationProcess();

            rig.System.SetDeviceCommand(Rig.Serial);

            Assert.Equal(Rig.Serial, rig.System.GetSelectedDevice?.DeviceInfo.SerialNumber);
        }

        [Fact]
        public async Task Api_calls_ask_for_json_and_report_the_servers_error_status()
        {
            // Binding port 0 makes the system pick a free port; stopping this listener right away
            // frees it for HttpListener.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();

            // The task is kept rather than awaited, so the test can take the request and answer it
            // first.
            var call = new HawkService(new Endpoint { ServiceBaseUrl = url }).GetCalibration("cal-1");
            var context = await listener.GetContextAsync();
            Assert.Equal("application/json", context.Request.Headers["Accept"]);
            Assert.Null(context.Request.Headers["Expect"]);
            context.Response.StatusCode = 404;
            context.Response.Close();

            // The 404 must come back as an ApiException that carries the status.
            var error = await Assert.ThrowsAsync<ApiException>(() => call);
            Assert.Equal(HttpStatusCode.NotFound, error.HttpStatusCode);
        }
    }
}
