/*
 * Splits a full inboard camera image into a grid of rectangular pixel cells and projects each
 * cell's four corners into world coordinates through a caller-supplied function. The results are
 * kept as a read-only list of polygons. The constructor does all the work: the isFalcon flag picks
 * the grid size, and each cell's pixel corners are computed and passed to the function with the
 * same height value. The four resulting points are stored in one InboardSubZonePolygon.
 */
namespace CydeRel
{
    using System;
    using System.Collections.Generic;
    using CommonNet.Math;

    internal class InboardZoneDataModel
    {
        private const double WidthPixels = 2592.0;
        private const double HeightPixels = 2048.0;
        /// <summary>
        /// Passed as the second argument for every corner, so all corners of all cells are
        /// projected with one height value.
        /// </summary>
        private const int WorldHeight = -2900;

        /// <summary>
        /// The non-Falcon grid is 5 columns by 4 rows (20 cells); the Falcon grid below is 5 by 3
        /// (15 cells).
        /// </summary>
        private const int GchNumberOfSubDivisionsWidth = 5;
        private const int GchNumberOfSubDivisionsHeight = 4;

        private const int FalconNumberOfSubDivisionsWidth = 5;
        private const int FalconNumberOfSubDivisionsHeight = 3;

        public readonly IReadOnlyList<InboardSubZonePolygon> InboardSubZonePolygons;

        private int numSubDivisionsWidth;
        private int numSubDivisionsHeight;

        public InboardZoneDataModel(Func<ImagePoint, double, Vector3D> cameraImageToWorldFunc, bool isFalcon)
        {
            numSubDivisionsWidth = isFalcon ? FalconNumberOfSubDivisionsWidth : GchNumberOfSubDivisionsWidth;
            numSubDivisionsHeight = isFalcon ? FalconNumberOfSubDivisionsHeight : GchNumberOfSubDivisionsHeight;
            // Cell size can be fractional: 2592 / 5 = 518.4 pixels wide, and 2048 / 4 = 512 or
            // 2048 / 3 ≈ 682.67 pixels high.
            double widthPixels = WidthPixels / numSubDivisionsWidth;
            double heightPixels = HeightPixels / numSubDivisionsHeight;

            var inboardSubZonePolygons = new List<InboardSubZonePolygon>();

            // Rows are the outer loop, so the cell in row i, column j sits at index i *
            // numSubDivsWidth + j in the list.
            for (int i = 0; i < numSubDivisionsHeight; i++)
            {
                for (int j = 0; j < numSubDivisionsWidth; j++)
                {
                    // The width is from left to right and the subdivision is a repeating pattern from left to right.
                    var wPos = j * widthPixels;
                    var hPos = i * heightPixels;
                    var topLeftImagePosition = new ImagePoint(wPos, hPos);
                    // The -1 makes the bottom-right corner the last pixel inside the cell; for
                    // column 1, row 0 of the non-Falcon grid the corners are (518.4, 0) and
                    // (1035.8, 511).
                    var bottomRightImagePosition = new ImagePoint(wPos + widthPixels - 1, hPos + heightPixels - 1);

                    var topLeftWorldPosition = cameraImageToWorldFunc(topLeftImagePosition, WorldHeight);
                    var bottomRightWorldPosition = cameraImageToWorldFunc(bottomRightImagePosition, WorldHeight);

                    // Top-right and bottom-left combine the X of one known corner with the Y of
                    // the other, so each cell costs four projection calls.
                    var topRightWorldPosition = cameraImageToWorldFunc(new ImagePoint(bottomRightImagePosition.X, hPos), WorldHeight);
                    var bottomLeftWorldPosition = cameraImageToWorldFunc(new ImagePoint(wPos, bottomRightImagePosition.Y), WorldHeight);

                    // Arguments go in the order top-left, bottom-right, top-right, bottom-left,
                    // which is not a walk around the edge; readers should use the named fields
                    // rather than assume a perimeter order.
                    var inboardSubZonePolygon = new InboardSubZonePolygon(
                                topLeftWorldPosition,
                                bottomRightWorldPosition,
                                topRightWorldPosition,
                                bottomLeftWorldPosition);

                    inboardSubZonePolygons.Add(inboardSubZonePolygon);
                }
            }

            InboardSubZonePolygons = inboardSubZonePolygons;
        }

        public readonly struct InboardSubZonePolygon
        {
            public readonly Vector3D TopLeftWorldPositionMillimeters;
            public readonly Vector3D BottomRightWorldPositionMillimeters;
            public readonly Vector3D TopRightWorldPositionMillimeters;
            public readonly Vector3D BottomLeftWorldPositionMillimeters;

            public InboardSubZonePolygon(
                        Vector3D topLeftWorldPositionMillimeters,
                        Vector3D bottomRightWorldPositionMillimeters,
                        Vector3D topRightWorldPositionMillimeters,
                        Vector3D bottomLeftWorldPositionMillimeters)
            {
                this.TopLeftWorldPositionMillimeters = topLeftWorldPositionMillimeters;
                this.BottomRightWorldPositionMillimeters = bottomRightWorldPositionMillimeters;
                this.TopRightWorldPositionMillimeters = topRightWorldPositionMillimeters;
                this.BottomLeftWorldPositionMillimeters = bottomLeftWorldPositionMillimeters;
            }
        }
    }
}
