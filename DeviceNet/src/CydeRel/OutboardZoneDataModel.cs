/*
 * Divides a rectangular area given directly in millimetres into a grid of sub-zones and stores
 * each one's size and its start and end corners. The isFalcon flag is stored first and drives
 * every derived property, so it picks the origin, total size and grid counts before the
 * constructor's loops run. No camera projection is involved; the corners are built from constants
 * alone.
 */
namespace CydeRel
{
    using System.Collections.Generic;
    using CommonNet.Math;

    internal class OutboardZoneDataModel
    {
        private const double GchStartZMillimeters = -900.0;
        private const double GchStartXMillimeters = -1350.0;
        private const double GchWidthMillimeters = 2048.0;
        private const double GchHeightMillimeters = 2200.0;

        private const double FalconStartZMillimeters = -1028.0;
        private const double FalconStartXMillimeters = -1635.0;
        private const double FalconWidthMillimeters = 2056.0;
        private const double FalconHeightMillimeters = 1432.0;

        private const int GchNumSubDivsWidth = 7;
        private const int GchNumSubDivsHeight = 8;

        private const int FalconNumSubDivsWidth = 5;
        private const int FalconNumSubDivsHeight = 4;

        /// <summary>
        /// The constructor assigns this before reading any of the derived properties below, so the
        /// initial value never decides the layout.
        /// </summary>
        private readonly bool IsFalcon = true;

        private double StartZMillimeters => this.IsFalcon ? FalconStartZMillimeters : GchStartZMillimeters;

        private double StartXMillimeters => this.IsFalcon ? FalconStartXMillimeters : GchStartXMillimeters;

        private double WidthMillimeters => this.IsFalcon ? FalconWidthMillimeters : GchWidthMillimeters;

        private double HeightMillimeters => this.IsFalcon ? FalconHeightMillimeters : GchHeightMillimeters;

        private int NumSubDivsWidth => this.IsFalcon ? FalconNumSubDivsWidth : GchNumSubDivsWidth;

        private int NumSubDivsHeight => this.IsFalcon ? FalconNumSubDivsHeight : GchNumSubDivsHeight;

        public readonly List<OutboardSubZone> GetOutboardSubZones;

        public OutboardZoneDataModel(bool isFalcon)
        {
            this.IsFalcon = isFalcon;
            // For Falcon each sub-zone is 2056 / 5 = 411.2 by 1432 / 4 = 358 millimetres (20
            // zones); the other layout is 2048 / 7 ≈ 292.57 by 2200 / 8 = 275 (56 zones).
            double widthMillimeter = this.WidthMillimeters / this.NumSubDivsWidth;
            double heightMillimeter = this.HeightMillimeters / this.NumSubDivsHeight;

            var outboardSubZones = new List<OutboardSubZone>();
            for (int y = 0; y < this.NumSubDivsHeight; ++y)
            {
                for (int x = 0; x < this.NumSubDivsWidth; ++x)
                {
                    // The Falcon width is the distance from the firing line to the running target.
                    // The Falcon height is across the width of the shooting range.
                    var startXMillimeter = this.StartZMillimeters + (x * widthMillimeter);
                    // The column index steps from StartZMillimeters and the row index from
                    // StartXMillimeters, and each ImagePoint takes the row value as X and the
                    // column value as Y. For Falcon column 1, row 2 that gives a start of (-919,
                    // -616.8) and an end of (-562, -206.6).
                    var startYMillimeter = this.StartXMillimeters + (y * heightMillimeter);
                    var startVector = new ImagePoint(startYMillimeter, startXMillimeter);

                    // The end is inclusive, one millimetre short of the next zone's start: the
                    // next column starts at -205.6 where this one ends at -206.6.
                    var endXMillimeter = startXMillimeter + widthMillimeter - 1;
                    var endYMillimeter = startYMillimeter + heightMillimeter - 1;
                    var endVector = new ImagePoint(endYMillimeter, endXMillimeter);

                    outboardSubZones.Add(new OutboardSubZone(widthMillimeter, heightMillimeter, startVector, endVector));
                }
            }

            // Zones are listed row by row, with the row index y as the outer loop.
            this.GetOutboardSubZones = outboardSubZones;
        }

        public readonly struct OutboardSubZone
        {
            public readonly double WidthMillimeter;
            public readonly double HeightMillimeter;
            public readonly ImagePoint StartPositionMillimeter;
            public readonly ImagePoint EndPositionMillimeter;

            public OutboardSubZone(
                        double widthMillimeter,
                        double heightMillimeter,
                        ImagePoint startPositionMillimeter,
                        ImagePoint endPositioMillimeter)
            {
                this.WidthMillimeter = widthMillimeter;
                this.HeightMillimeter = heightMillimeter;
                this.StartPositionMillimeter = startPositionMillimeter;
                this.EndPositionMillimeter = endPositioMillimeter;
            }
        }
    }
}
