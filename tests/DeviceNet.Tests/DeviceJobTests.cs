/*
 * Exercises the device layer through Rig, which discovers a device on loopback before each test,
 * and through DeviceManager and the TCP and UDP channels directly. Results such as the displayed
 * devices, centre-line events and the current sample set come back through the main thread, so
 * tests wait with Rig.Until, which steps frames. Wherever a test captures, sends or reads the
 * firmware flag, it selects the device with SetDeviceCommand first.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DeviceNet.Channels.Net;
using DeviceNet.Data;
using DeviceNet.Devices;
using Xunit;

namespace DeviceNet.Tests
{
    public class DeviceJobTests
    {
        [Fact]
        public void Refresh_discovers_and_lists_the_device()
        {
            using var rig = new Rig(falcon: false);

            // Rig's constructor has already refreshed, so the serial and model are listed without
            // another refresh.
            Assert.Equal(new[] { Rig.Serial }, rig.System.GetDeviceSerials());
            Assert.Equal(new[] { "GCHawk" }, rig.System.GetDeviceModels());
        }

        [Theory]
        [InlineData("1.7.0.0", true)]
        [InlineData("1.6.12.0", false)]
        public void Selecting_a_Falcon_classifies_its_firmware(string firmware, bool updated)
        {
            // The firmware string is given to the device before discovery runs.
            using var rig = new Rig(falcon: true, firmware);

            rig.System.SetDeviceCommand(Rig.Serial);

            Assert.True(rig.System.GetSelectedDevice.IsFalcon);
            Assert.Equal(updated, rig.Controller.IsFalconFirmwareUpdated);
        }

        [Fact]
        public void Capture_receives_the_wand_sample_sets_until_stopped()
        {
            using var rig = new Rig(falcon: false);
            rig.System.SetDeviceCommand(Rig.Serial);
            // The file object is taken before capture, and the test watches that same instance
            // fill.
            var file = rig.System.CalibrationDataModel.GetWandSampleFile;

            rig.System.StartCalibrationCommand();
            // wand-samples.json holds six sets, so the test waits for all of them before stopping.
            Rig.Until(() => file.SampleSets.Count == 6);
            rig.System.StopCalibrationCommand();
            // Waits until the device has received 0x0230 before checking the file.
            Rig.Until(() => rig.Device.Received.Contains((ushort)0x0230));

            // The file's device info comes from the selected device: its serial and firmware.
            Assert.Equal(Rig.Serial, file.DeviceInfo.SerialNumber);
            Assert.Equal("1.7.0.0", file.DeviceInfo.FirmwareVersion);
            // The latest set becomes current on the main thread, at the next frame.
            Rig.Until(() => rig.System.CalibrationDataModel.GetCurrentWandSampleSet?.FrameID == 105u);
            // The third set is seen by cameras 0 and 2.
            Assert.Equal(new byte[] { 0, 2 }, file.SampleSets[2].Samples.Select(s => s.CameraID));
        }

        [Fact]
        public void Floor_wand_sets_centre_line_and_ground_plane()
        {
            using var rig = new Rig(falcon: true);
            rig.System.SetDeviceCommand(Rig.Serial);
            bool centreLine = false, groundPlane = false;
            // Assigning the callbacks replaces any earlier ones, so only these flags change.
            CalibrationMediator.OnCenterLineSet = () => centreLine = true;
            CalibrationMediator.OnGroundPlaneSet = () => groundPlane = true;

            // Each command waits for its event before the next, so the centre line is set before
            // the ground plane.
            rig.System.ProcZeroAziWandCommand();
            Rig.Until(() => centreLine);
            rig.System.ProcOrthoWandCommand();
            Rig.Until(() => groundPlane);

            var file = rig.System.CalibrationDataModel.GetWandSampleFile;
            // Frame 200 and Z -500 come from the device's floor sets.
            Assert.Equal(200u, file.ZeroAzimuthSampleSet.FrameID);
            Assert.Equal(-500, file.OrthogonalSampleSet.WorldPoints[0].Z);
        }

        [Theory]
        [InlineData(false, "cal.bin")]
        [InlineData(true, "cal.bin.ef")]
        public async Task A_calibration_file_reaches_the_device(bool falcon, string name)
        {
            using var rig = new Rig(falcon);
            rig.System.SetDeviceCommand(Rig.Serial);
            var data = Encoding.ASCII.GetBytes("calibration");

            // Sent off the main thread, as the finish command does.
            var send = Task.Run(() => rig.System.GetSelectedDevice.Tcp.SendCalibrationFile(data, falcon));
            Rig.Until(() => send.IsCompleted);

            // The send returns null once the file is delivered.
            Assert.Null(await send);
            // A Falcon stores the file as cal.bin.ef, a Hawk as cal.bin.
            Assert.Equal(data, rig.Device.Files[name]);
            // A Falcon is polled until it has consumed the file.
            Assert.Equal(falcon, rig.Device.Received.Contains((ushort)0x0249));
        }

        /// <summary>A finder that reports the devices it is given.</summary>
        private sealed class ListFinder : INetDeviceFinder
        {
            /// <summary>
            /// Set once before Refresh; FindDevices does nothing, so the manager sees exactly this
            /// list.
            /// </summary>
            public ReadOnlyCollection<DeviceConnectionInfo<NetworkConnectionInfo>> DeviceConnectionInfos { get; set; }
            public void FindDevices() { }
        }

        [Fact]
        public void Disposing_the_manager_disconnects_its_devices()
        {
            using var device = new DeviceStandIn.Device(false, Rig.Serial, null, discovery: false);
            var info = new DeviceInfo { ProductName = "GCHawk", ModelNumber = "GCH100", SerialNumber = Rig.Serial };
            var connection = new NetworkConnectionInfo(new IPEndPoint(IPAddress.Loopback, 0), new IPEndPoint(IPAddress.Loopback, device.TcpPort));
            var manager = new DeviceManager(new ListFinder
            {
                DeviceConnectionInfos = new[] { new DeviceConnectionInfo<NetworkConnectionInfo>(info, connection) }.ToList().AsReadOnly()
            });
            // Refresh connects over TCP to the device's port.
            manager.Refresh();
            var found = manager.Devices.Single();
            Assert.True(found.Tcp.IsConnected);

            manager.Dispose();

            Assert.False(found.Tcp.IsConnected);
        }

        [Fact]
        public void A_tcp_connection_closed_by_the_device_reads_as_disconnected_and_reconnects()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var channel = new DeviceTcpChannel();
            // The local port is 0 and the remote end is the listener.
            var info = new NetworkConnectionInfo(new IPEndPoint(IPAddress.Loopback, 0), (IPEndPoint)listener.LocalEndpoint);
            channel.ConnectionInfo = info;
            channel.Connect();

            // Accepting and closing at once makes the peer close the connection.
            listener.AcceptTcpClient().Close();
            Rig.Until(() => !channel.IsConnected);
            // As each refresh does for a known device.
            channel.ConnectionInfo = info;
            channel.Connect();

            Assert.True(channel.IsConnected);
            listener.Stop();
        }

        [Fact]
        public void A_udp_channel_is_disposed_after_a_disconnect()
        {
            var channel = new DeviceUdpChannel();
            // Port 9 on loopback; no listener is needed for the UDP connect.
            channel.ConnectionInfo = new NetworkConnectionInfo(new IPEndPoint(IPAddress.Loopback, 0), new IPEndPoint(IPAddress.Loopback, 9));
            channel.Connect();

            // Disconnect and then Dispose must not throw, and the channel reads as disconnected
            // afterwards.
            channel.Disconnect();
            channel.Dispose();

            Assert.False(channel.IsConnected);
        }
    }
}
