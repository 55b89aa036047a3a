/*
 * Checks the calibration maths without devices: a wand sample file survives saving and reopening,
 * shared samples pair cameras by frame, camera pixels project to fixed world points at a given
 * floor depth, and zone grids depend on the device model. Each test builds its objects fresh and
 * reads only wand-samples.json.
 */
using System.IO;
using System.Linq;
using CameraCalibrationNet.Calibration;
using CommonNet.Math;
using CydeRel;
using Newtonsoft.Json;
using Xunit;

namespace DeviceNet.Tests
{
    public class WandAndZoneTests
    {
        [Fact]
        public void Wand_sample_file_saves_opens_and_shares_samples()
        {
            var file = WandSampleFile.Open("wand-samples.json");
            var stream = new MemoryStream();
            file.Save(stream);
            stream.Position = 0;

            var reopened = WandSampleFile.Open(stream);

            // Comparing the JSON serializations of both objects checks that every saved field came
            // back.
            Assert.Equal(JsonConvert.SerializeObject(file), JsonConvert.SerializeObject(reopened));
            Assert.Equal(6, reopened.SampleSetCount);
            // Cameras 0 and 3 both see the wand in frames 100 and 103 only.
            var bySet = reopened.CreateSharedSamples(0, 3);
            var byFrame = WandSampleFile.CreateSharedSamples(reopened.SampleSets.SelectMany(s => s.Samples).ToList(), 0, 3);
            foreach (var shared in new[] { bySet, byFrame })
            {
                Assert.Equal(new uint[] { 100, 103 }, shared[0].Select(s => s.FrameID));
                Assert.All(shared[1], s => Assert.Equal(3, s.CameraID));
            }
        }

        [Fact]
        public void Camera_pixels_map_to_the_floor()
        {
            // Both pixels are mapped at a floor depth of -2900 mm, and the result keeps Y at that
            // depth.
            var centre = CameraToWorldProcessor.Hawk.RightInboard(new ImagePoint(1298, 1024), -2900);
            var corner = CameraToWorldProcessor.Falcon.LeftOutboard(new ImagePoint(100, 900), -2900);

            Assert.Equal(-862.393, centre.X, 3);
            Assert.Equal(-2900, centre.Y, 6);
            Assert.Equal(-401.277, centre.Z, 3);
            Assert.Equal(-1656.645, corner.X, 3);
            Assert.Equal(-873.264, corner.Z, 3);
        }

        [Theory]
        [InlineData(true, 15, 20, -1278, -617.8)]
        [InlineData(false, 20, 56, -1076, -608.4286)]
        public void Zone_grids_follow_the_device_model(bool falcon, int inboardZones, int outboardZones, double firstEndX, double firstEndY)
        {
            // The inboard model takes the left-inboard mapping of the matching model.
            var inboard = new InboardZoneDataModel(falcon ? CameraToWorldProcessor.Falcon.LeftInboard : CameraToWorldProcessor.Hawk.LeftInboard, falcon);
            var outboard = new OutboardZoneDataModel(falcon);

            // The Hawk grid has 20 inboard and 56 outboard zones, the Falcon 15 and 20; the end of
            // the first room zone moves with them.
            Assert.Equal(inboardZones, inboard.InboardSubZonePolygons.Count);
            // Every inboard polygon lies on the -2900 mm floor.
            Assert.All(inboard.InboardSubZonePolygons, p => Assert.Equal(-2900, p.BottomRightWorldPositionMillimeters.Y, 6));
            Assert.Equal(outboardZones, outboard.GetOutboardSubZones.Count);
            Assert.Equal(firstEndX, outboard.GetOutboardSubZones[0].EndPositionMillimeter.X, 3);
            Assert.Equal(firstEndY, outboard.GetOutboardSubZones[0].EndPositionMillimeter.Y, 3);
        }
    }
}
