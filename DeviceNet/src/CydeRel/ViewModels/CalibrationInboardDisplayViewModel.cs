/*
 * Display view model for the two inboard cameras. It builds a left and a right pixel capture zone
 * covering the full 2592 by 2048 image, each split into child zones and projected through that
 * camera's calibration, and returns them as a pair. The outboard getter throws
 * NotSupportedException.
 */
namespace CydeRel.ViewModels
{
    using System.Collections.Generic;
    using CameraCalibrationNet.Calibration;
    using CommonNet.Math;

    internal class CalibrationInboardDisplayViewModel : CalibrationDisplayViewModelBase
    {
        protected readonly WandCaptureZone LeftInboardCaptureZone;
        protected readonly WandCaptureZone RightInboardCaptureZone;

        public CalibrationInboardDisplayViewModel(bool isFalcon)
        {
            this.DisplayName = "Inboard Cameras";

            // Passed as each zone's SampleCountThreshold, and from there to every child zone.
            var numPoints = 10;
            if (isFalcon)
            {
                // The static projection methods convert to the Func<ImagePoint, double, Vector3D>
                // the zone expects, so isFalcon only decides which camera calibration projects the
                // corners.
                LeftInboardCaptureZone = new WandCaptureZone(0, 0,
                                                             2592.0, 2048.0, true,
                                                             CameraToWorldProcessor.Falcon.LeftInboard, numPoints);
                RightInboardCaptureZone = new WandCaptureZone(0, 0,
                                                              2592.0, 2048.0, true,
                                                              CameraToWorldProcessor.Falcon.RightInboard, numPoints);
            }
            else
            {
                LeftInboardCaptureZone = new WandCaptureZone(0, 0,
                                                             2592.0, 2048.0, true,
                                                             CameraToWorldProcessor.Hawk.LeftInboard, numPoints);
                RightInboardCaptureZone = new WandCaptureZone(0, 0,
                                                              2592.0, 2048.0, true,
                                                              CameraToWorldProcessor.Hawk.RightInboard, numPoints);
            }

            // Adding left then right fixes their order in the shared base list.
            this.captureZones.Add(LeftInboardCaptureZone);
            this.captureZones.Add(RightInboardCaptureZone);
        }

        public override WandWorldCaptureZone GetOutboardWandWorldCaptureZone()
        {
            throw new System.NotSupportedException();
        }

        public override (WandCaptureZone LeftCaptureZone, WandCaptureZone RightCaptureZone) GetInboardWandCaptureZones()
        {
            return (LeftInboardCaptureZone, RightInboardCaptureZone);
        }

        protected override List<Vector3D> CalculateDrawPoints(WandSampleSet sampleSet)
        {
            var drawPoints = new List<Vector3D>();

            return drawPoints;
        }
    }
}
