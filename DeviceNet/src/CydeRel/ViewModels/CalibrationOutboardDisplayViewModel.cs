/*
 * Display view model for the outboard cameras, built around one millimetre capture zone. Its draw
 * points are the sample set's world points, returned only when samples from both camera IDs 0 and
 * 3 are present.
 */
namespace CydeRel.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using CameraCalibrationNet.Calibration;
    using CommonNet.Math;

    internal class CalibrationOutboardDisplayViewModel : CalibrationDisplayViewModelBase
    {
        protected readonly WandWorldCaptureZone OutboardCaptureZone;

        public CalibrationOutboardDisplayViewModel()
        {
            this.DisplayName = "Outboard Cameras";

            var threshold = 5;
            // Starts at Z -900 and X -1350 and spans 1800 by 2400 millimetres; 12 by 16 divisions
            // give 150 millimetre square children.
            OutboardCaptureZone = new WandWorldCaptureZone(-900.0, -1350.0, 1800.0, 2400.0, 12, 16, threshold);
            this.captureZones.Add(OutboardCaptureZone);
        }

        public override WandWorldCaptureZone GetOutboardWandWorldCaptureZone()
        {
            return this.OutboardCaptureZone;
        }

        public override (WandCaptureZone LeftCaptureZone, WandCaptureZone RightCaptureZone) GetInboardWandCaptureZones()
        {
            throw new System.NotSupportedException();
        }

        protected override List<Vector3D> CalculateDrawPoints(WandSampleSet sampleSet)
        {
            var haveAllSamples = sampleSet.Samples.Any(x => x.CameraID == 0) && sampleSet.Samples.Any(x => x.CameraID == 3);
            return haveAllSamples ? sampleSet.WorldPoints : new List<Vector3D>();
        }
    }
}
