/*
 * Base for the calibration display view models. It keeps a display name that raises change
 * notification and a protected list of capture zones that derived constructors fill. Two zone
 * types are nested here: WandWorldCaptureZone describes an area in millimetres and can split
 * itself one level into equal children. WandCaptureZone describes a pixel rectangle, projects its
 * four corners to world points through a supplied function, and can split itself into a fixed 5 by
 * 4 grid. Derived classes expose one kind through the two abstract getters.
 */
namespace CydeRel.ViewModels
{
    using System.Collections.Generic;
    using CameraCalibrationNet.Calibration;
    using CommonNet.Math;
    using UnityEngine;

    internal abstract class CalibrationDisplayViewModelBase : ViewModelBase
    {
        private string displayName;

        protected readonly List<IWandCaptureZone> captureZones;

        /// <summary>
        /// Setting the name raises PropertyChanged, which in DEBUG builds first checks the name
        /// against the object's real properties.
        /// </summary>
        public override string DisplayName
        {
            get { return this.displayName; }
            protected set
            {
                this.displayName = value;
                this.OnPropertyChanged("DisplayName");
            }
        }

        public bool IsComplete { get; set; }

        protected abstract List<Vector3D> CalculateDrawPoints(WandSampleSet sampleSet);

        public CalibrationDisplayViewModelBase()
        {
            // Derived constructors run after this and replace the name, so each view model's name
            // changes once during construction.
            this.DisplayName = "Calibration Visualizer";
            this.captureZones = new List<IWandCaptureZone>();
        }

        public class WandWorldCaptureZone : IWandCaptureZone
        {
            public ImagePoint StartPosition { get; }
            public ImagePoint EndPosition { get; set; }
            public double Width { get; }
            public double Height { get; }
            public List<WandWorldCaptureZone> CaptureZones { get; }
            public int SampleCountThreshold { get; }

            public WandWorldCaptureZone(double startZMillimeters, double startXMillimeters, double widthMillimeters, double heightMillimeters, int numSubDivsWidth, int numSubDivsHeight, int threshold)
            {
                this.SampleCountThreshold = threshold;
                // StartPosition keeps the X-axis value as its X and the Z-axis value as its Y; the
                // end adds height to X and width to Z, less one so the corner is inclusive.
                this.StartPosition = new ImagePoint(startXMillimeters, startZMillimeters);
                this.EndPosition = new ImagePoint(startXMillimeters + heightMillimeters - 1, startZMillimeters + widthMillimeters - 1);
                this.Width = widthMillimeters;
                this.Height = heightMillimeters;
                this.CaptureZones = new List<WandWorldCaptureZone>();

                // Double division by zero does not throw, and these sizes are only used inside the
                // guarded loop below.
                double widthMillimeter = widthMillimeters / numSubDivsWidth;
                double heightMillimeter = heightMillimeters / numSubDivsHeight;

                // Children are built with zero subdivisions, so nesting stops after one level. The
                // outboard view model's 1800 by 2400 area, split 12 by 16, yields 192 children of
                // 150 by 150 millimetres.
                if (numSubDivsWidth > 0 && numSubDivsHeight > 0)
                {
                    for (int y = 0; y < numSubDivsHeight; ++y)
                    {
                        for (int x = 0; x < numSubDivsWidth; ++x)
                        {
                            // Column x advances along Z by the child width and row y along X by
                            // the child height; rows are the outer loop.
                            var captureZone = new WandWorldCaptureZone(
                                                        startZMillimeters + (x * widthMillimeter),
                                                        startXMillimeters + (y * heightMillimeter),
                                                        widthMillimeter,
                                                        heightMillimeter,
                                                        0,
                                                        0,
                                                        threshold);
                            this.CaptureZones.Add(captureZone);
                        }
                    }
                }
            }

            public void Reset()
            {
                return;
            }

            public List<GameObject> GetAllZoneShapes()
            {
                var allZoneShapes = new List<GameObject>();

                return allZoneShapes;
            }
        }

        public class WandCaptureZone : IWandCaptureZone
        {
            public ImagePoint TopLeft { get; }
            public ImagePoint BottomRight { get; set; }
            public Vector3D TopLeftWorldPosition { get; set; }
            public Vector3D BottomRightWorldPosition { get; set; }
            public Vector3D TopRightWorldPosition { get; set; }
            public Vector3D BottomLeftWorldPosition { get; set; }
            public double Width { get; }
            public double Height { get; }
            public List<WandCaptureZone> CaptureZones { get; }
            public int SampleCountThreshold { get; }

            public WandCaptureZone(
                        double startXPixelPoint,
                        double startYPixelPoint,
                        double widthInPixels,
                        double heightInPixels,
                        bool createSubZones,
                        System.Func<ImagePoint, double, Vector3D> cameraImageToWorldFunc,
                        int threshold)
            {
                this.SampleCountThreshold = threshold;
                this.TopLeft = new ImagePoint(startXPixelPoint, startYPixelPoint);
                this.BottomRight = new ImagePoint(startXPixelPoint + widthInPixels - 1, startYPixelPoint + heightInPixels - 1);

                // Every corner is projected with the height argument -2900, the same value
                // InboardZoneDataModel uses.
                this.TopLeftWorldPosition = cameraImageToWorldFunc(this.TopLeft, -2900.0);
                this.BottomRightWorldPosition = cameraImageToWorldFunc(this.BottomRight, -2900.0);

                this.TopRightWorldPosition = cameraImageToWorldFunc(new ImagePoint(this.BottomRight.X, startYPixelPoint), -2900.0);
                this.BottomLeftWorldPosition = cameraImageToWorldFunc(new ImagePoint(startXPixelPoint, this.BottomRight.Y), -2900.0);

                this.Width = widthInPixels;
                this.Height = heightInPixels;
                this.CaptureZones = new List<WandCaptureZone>();

                // The grid is fixed at 5 by 4 whatever the caller passes, so a 2592 by 2048 parent
                // gets 20 children of 518.4 by 512 pixels.
                int numSubDivsWidth = 5;
                int numSubDivsHeight = 4;
                double widthInPixel = widthInPixels / numSubDivsWidth;
                double heightInPixel = heightInPixels / numSubDivsHeight;

                if (createSubZones)
                {
                    for (int y = 0; y < numSubDivsHeight; ++y)
                    {
                        for (int x = 0; x < numSubDivsWidth; ++x)
                        {
                            // Child positions are measured from pixel (0, 0), not from this zone's
                            // start, so they tile the parent only when it starts at the origin, as
                            // the shown callers do. Passing false stops recursion; since every
                            // zone projects four corners, a parent with children makes 84
                            // projection calls. Child column 2, row 1 spans (1036.8, 512) to
                            // (1554.2, 1023).
                            var captureZone = new WandCaptureZone(
                                                        x * widthInPixel,
                                                        y * heightInPixel,
                                                        widthInPixel,
                                                        heightInPixel,
                                                        false,
                                                        cameraImageToWorldFunc,
                                                        threshold);
                            this.CaptureZones.Add(captureZone);
                        }
                    }
                }
            }

            public void Reset()
            {
                return;
            }

            public List<GameObject> GetAllZoneShapes()
            {
                var allZoneShapes = new List<GameObject>();

                return allZoneShapes;
            }
        }

        /// <summary>
        /// Lets the shared captureZones list hold both zone kinds.
        /// </summary>
        protected interface IWandCaptureZone
        {
            void Reset();
            List<GameObject> GetAllZoneShapes();
        }

        /// <summary>
        /// In the shown derived classes, each view model returns one kind of zone and throws
        /// NotSupportedException from the other getter.
        /// </summary>
        public abstract WandWorldCaptureZone GetOutboardWandWorldCaptureZone();

        public abstract (WandCaptureZone LeftCaptureZone, WandCaptureZone RightCaptureZone) GetInboardWandCaptureZones();
    }
}
