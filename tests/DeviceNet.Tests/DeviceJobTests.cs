using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DeviceNet.Tests
{
    public class DeviceJobTests
    {
        [Fact]
        public void Refresh_discovers_and_lists_the_device()
        {
            using var rig = new Rig(falcon: false);

            Assert.Equal(new[] { Rig.Serial }, rig.System.GetDeviceSerials());
            Assert.Equal(new[] { "GCHawk" }, rig.System.GetDeviceModels());
        }

        [Theory]
        [InlineData("1.7.0.0", true)]
        [InlineData("1.6.12.0", false)]
        public void Selecting_a_Falcon_classifies_its_firmware(string firmware, bool updated)
        {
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
            var file = rig.System.CalibrationDataModel.GetWandSampleFile;

            rig.System.StartCalibrationCommand();
            Rig.Until(() => file.SampleSets.Count == 6);
            rig.System.StopCalibrationCommand();
            Rig.Until(() => rig.Device.Received.Contains((ushort)0x0230));

            Assert.Equal(Rig.Serial, file.DeviceInfo.SerialNumber);
            Assert.Equal("1.7.0.0", file.DeviceInfo.FirmwareVersion);
            // The latest set becomes current on the main thread, at the next frame.
            Rig.Until(() => rig.System.CalibrationDataModel.GetCurrentWandSampleSet?.FrameID == 105u);
            Assert.Equal(new byte[] { 0, 2 }, file.SampleSets[2].Samples.Select(s => s.CameraID));
        }

        [Fact]
        public void Floor_wand_sets_centre_line_and_ground_plane()
        {
            using var rig = new Rig(falcon: true);
            rig.System.SetDeviceCommand(Rig.Serial);
            bool centreLine = false, groundPlane = false;
            CalibrationMediator.OnCenterLineSet = () => centreLine = true;
            CalibrationMediator.OnGroundPlaneSet = () => groundPlane = true;

            rig.System.ProcZeroAziWandCommand();
            Rig.Until(() => centreLine);
            rig.System.ProcOrthoWandCommand();
            Rig.Until(() => groundPlane);

            var file = rig.System.CalibrationDataModel.GetWandSampleFile;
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

            Assert.Null(await send);
            Assert.Equal(data, rig.Device.Files[name]);
            // A Falcon is polled until it has consumed the file.
            Assert.Equal(falcon, rig.Device.Received.Contains((ushort)0x0249));
        }
    }
}
