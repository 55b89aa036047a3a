/*
 * Reads wand sample sets from a binary stream in a fixed order: frame ID, sample count, world
 * point count, the samples, then the world points. Each sample holds a frame ID, a camera ID and a
 * list of X, Y image points; ProcessFloorWand first reads a 32-bit result code.
 */
namespace CydeRel
{
    using System.IO;
    using CameraCalibrationNet.Calibration;
    using CommonNet.Math;

    internal static class WandSampleProcessor
    {
        public static WandSampleSet ProcessFloorWand(BinaryReader reader, out WandSampleResult result)
        {
            // The cast does not check the value, so codes other than 0 to 4 become unnamed enum
            // values.
            result = (WandSampleResult)reader.ReadUInt32();
            return ProcessWandSampleSet(reader);
        }

        public static WandSampleSet ProcessWandSampleSet(BinaryReader reader)
        {
            WandSampleSet sampleSet = new WandSampleSet();
            sampleSet.FrameID = reader.ReadUInt32();
            // Both counts are single bytes, so a set holds at most 255 samples and 255 world
            // points, and both counts are read before any sample.
            byte sampleCount = reader.ReadByte();
            byte worldPointCount = reader.ReadByte();

            for (int i = 0; i < sampleCount; ++i)
                sampleSet.Samples.Add(ProcessWandSample(reader));

            for (int i = 0; i < worldPointCount; ++i)
            {
                Vector3D worldPoint = new Vector3D();
                // Each coordinate is a 4-byte float read in little-endian order, as BinaryReader
                // always reads.
                worldPoint.X = reader.ReadSingle();
                worldPoint.Y = reader.ReadSingle();
                worldPoint.Z = reader.ReadSingle();

                sampleSet.WorldPoints.Add(worldPoint);
            }

            return sampleSet;
        }

        private static WandSample ProcessWandSample(BinaryReader reader)
        {
            WandSample sample = new WandSample();
            sample.FrameID = reader.ReadUInt32();
            sample.CameraID = reader.ReadByte();
            byte pointsCount = reader.ReadByte();

            for (int i = 0; i < pointsCount; ++i)
            {
                ImagePoint point = new ImagePoint();
                point.X = reader.ReadSingle();
                point.Y = reader.ReadSingle();

                sample.Points.Add(point);
            }

            return sample;
        }

        public enum WandSampleResult : uint
        {
            Success = 0,
            MemoryFailure = 1,
            ImagingFailure = 2,
            BlobDetectFailure = 3,
            WandDetectionFailure = 4
        }
    }
}
