/*
 * Converts double-precision millimeter data into Unity float structs. GetSubZone packs a width, a
 * height and start and end points into a SubZone. GetSubZonePolygon turns four three-element
 * arrays into the corners of a SubZonePolygon. Values stay in millimeters; nothing here scales
 * them to scene units or checks that width and height agree with the positions.
 */
using UnityEngine;

public static class ZoneProcessor
{
    /// <summary>
    /// This is a readonly struct, so a SubZone cannot change after construction and is copied by
    /// value.
    /// </summary>
    public readonly struct SubZone
    {
        public readonly float WidthMillimeter;
        public readonly float HeightMillimeter;
        public readonly Vector2 StartPositionMillimeter;
        public readonly Vector2 EndPositionMillimeter;

        public SubZone(
            float widthMillimeter, float heightMillimeter, Vector2 startPositionMillimeter,
            Vector2 endPositionMillimeter)
        {
            WidthMillimeter = widthMillimeter;
            HeightMillimeter = heightMillimeter;
            StartPositionMillimeter = startPositionMillimeter;
            EndPositionMillimeter = endPositionMillimeter;
        }
    }

    public readonly struct SubZonePolygon
    {
        public readonly Vector3 TopLeftWorldPositionMillimeters;
        public readonly Vector3 BottomRightWorldPositionMillimeters;
        public readonly Vector3 TopRightWorldPositionMillimeters;
        public readonly Vector3 BottomLeftWorldPositionMillimeters;

        /// <summary>
        /// Parameters run top-left, bottom-right, top-right, bottom-left, a diagonal order rather
        /// than a path around the edge, so callers must pass the corners in that order.
        /// </summary>
        public SubZonePolygon(
            Vector3 topLeftWorldPositionMillimeters, Vector3 bottomRightWorldPositionMillimeters,
            Vector3 topRightWorldPositionMillimeters, Vector3 bottomLeftWorldPositionMillimeters)
        {
            TopLeftWorldPositionMillimeters = topLeftWorldPositionMillimeters;
            BottomRightWorldPositionMillimeters = bottomRightWorldPositionMillimeters;
            TopRightWorldPositionMillimeters = topRightWorldPositionMillimeters;
            BottomLeftWorldPositionMillimeters = bottomLeftWorldPositionMillimeters;
        }
    }

    public static SubZone GetSubZone(
        double widthMillimeter, double heightMillimeter, double startPositionXMillimeter,
        double startPositionYMillimeter,
        double endPositionXMillimeter, double endPositionYMillimeter)
    {
        // Each double narrows to a float that keeps about seven significant digits, so
        // 1234.56789012 mm becomes about 1234.5679.
        SubZone subZone =
            new SubZone((float)widthMillimeter, (float)heightMillimeter,
                new Vector2((float)startPositionXMillimeter, (float)startPositionYMillimeter),
                new Vector2((float)endPositionXMillimeter, (float)endPositionYMillimeter));

        return subZone;
    }

    public static SubZonePolygon GetSubZonePolygon(
        double[] topLeftWorldPositionMillimeters,
        double[] bottomRightWorldPositionMillimeters,
        double[] topRightWorldPositionMillimeters, double[] bottomLeftWorldPositionMillimeters)
    {
        // Each array must hold at least three elements, read as x, y and z. Extra elements are
        // ignored; a shorter array throws IndexOutOfRangeException and a null one throws
        // NullReferenceException.
        Vector3 topLeft = new Vector3(
            (float)topLeftWorldPositionMillimeters[0],
            (float)topLeftWorldPositionMillimeters[1],
            (float)topLeftWorldPositionMillimeters[2]);
        Vector3 bottomRight = new Vector3(
            (float)bottomRightWorldPositionMillimeters[0],
            (float)bottomRightWorldPositionMillimeters[1],
            (float)bottomRightWorldPositionMillimeters[2]);
        Vector3 topRight = new Vector3(
            (float)topRightWorldPositionMillimeters[0],
            (float)topRightWorldPositionMillimeters[1],
            (float)topRightWorldPositionMillimeters[2]);
        Vector3 bottomLeft = new Vector3(
            (float)bottomLeftWorldPositionMillimeters[0],
            (float)bottomLeftWorldPositionMillimeters[1],
            (float)bottomLeftWorldPositionMillimeters[2]);

        // Passes the corners in the constructor's diagonal order, so each field receives its
        // matching array.
        SubZonePolygon subZonePolygon = new SubZonePolygon(topLeft, bottomRight, topRight, bottomLeft);

        return subZonePolygon;
    }
}
