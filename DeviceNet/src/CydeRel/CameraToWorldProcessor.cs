namespace CydeRel
{
    using System;
    using System.Linq;
    using CommonNet.Math;

    using static System.Math;

    /// <summary>
    /// Maps a camera pixel to the point where its viewing ray meets the horizontal plane Y =
    /// yValue, for the two rig models below.
    /// </summary>
    internal static class CameraToWorldProcessor
    {
        // https://gamedev.stackexchange.com/a/24622/37439
        private static Vector3D ToWorld(
                ImagePoint point,
                double yValue,
                Vector3D rotation,
                Vector3D translation,
                double focalLength,
                ImagePoint sensorResolution)
        {
            // The ray is first built at depth 1000. The result scales with this depth, and the
            // rescale onto the plane below cancels it. So any nonzero value gives the same point,
            // except when the rotated ray has a Y of exactly 0.
            double distCoeff = 1000;
            // With a coefficient of 0 the polynomial term vanishes, and distortion equals r.
            var distortionCoefficient = 0.0;

            // Rotation matrix for camera
            var transform = new Zenlanix3DMatrix();
            transform.SetReverse(rotation);

            // Convert from pixel coordinates to r1, r2
            var sensorSize = new ImagePoint(0.0048, 0.0048);
            // Pixels are measured from the sensor centre, taken as half of sensorResolution. For
            // example, (1298, 1024) on a 2596x2048 sensor gives p = (0, 0).
            var halfRes = sensorResolution / 2;
            // Each pixel step is 0.0048 on both axes, so p and focalLength must share a unit for
            // the angle to be right. For example, 100 pixels right of centre gives p.X = 0.48.
            var p = sensorSize * (point - halfRes);

            // First, calculate distortion from image
            var r = p.Length();
            var distortion = r * (1 + (r * r * distortionCoefficient));

            // convert from mm units used by image sensor to pixel locations
            var angle = Atan(distortion / focalLength);

            // Abs keeps the starting depth positive whatever sign distCoeff has.
            var z = Abs(distCoeff);

            // With zero distortion this is z * r / focalLength. For example, r = 0.48 with
            // focalLength 29 gives about 16.55.
            var xOut = z * Tan(angle);

            // Build model vector
            var worldPoint = new Vector3D(-p.X, -p.Y, 0);

            // Scale by the (output height) / (model vector height)
            if (r != 0.0)
            {
                // Rescales the lateral part to length xOut, so with zero distortion the ray is
                // (-p.X, -p.Y) * z / focalLength. The r check keeps the centre pixel from dividing
                // by zero, and that ray stays at (0, 0).
                worldPoint = (worldPoint * xOut) / r;
            }

            worldPoint.Z = z;    // overwrite z measurement with "real world measurement"

            worldPoint = transform.Rotate(worldPoint);

            // last step is to multiply by C Y axis (camera/projector height off yCoord plane)
            if (worldPoint.Y != 0.0)
            {
                // Scales the ray so its Y component has magnitude |yValue - translation.Y|. For
                // example, yValue -2900 with translation.Y -57.7476 gives 2842.2524. After the
                // translation is added, the point lies on Y = yValue only when the rotated ray's Y
                // has the same sign as yValue - translation.Y. A ray with Y of 0 is left unscaled.
                worldPoint *= Abs((yValue - translation.Y) / worldPoint.Y);
            }

            // CX and CZ next
            worldPoint += translation;

            return worldPoint;
        }

        /// <summary>
        /// Both Hawk camera types use a 2596x2048 sensor: inboard with focal length 29, outboard
        /// with 7.
        /// </summary>
        internal static class Hawk
        {
            private static Vector3D Inboard(ImagePoint point, double yValue, Vector3D rotation, Vector3D translation)
            {
                return ToWorld(
                        point,
                        yValue,
                        rotation,
                        translation,
                        29.0,
                        new ImagePoint(2596.0, 2048.0));
            }

            private static Vector3D Outboard(ImagePoint point, double yValue, Vector3D rotation, Vector3D translation)
            {
                return ToWorld(
                        point,
                        yValue,
                        rotation,
                        translation,
                        7.0,
                        new ImagePoint(2596.0, 2048.0));
            }

            /// <summary>
            /// Right inboard rotation (in radians if no negation): 1.387903112 3.111183679 0.292309951
            /// Right inboard translation: (89.7123, -57.7476, 152.8728);
            /// </summary>
            public static Vector3D RightInboard(ImagePoint point, double yValue)
            {
                // Left and right inboard use the same translation apart from the sign of Z.
                return Inboard(
                        point,
                        yValue,
                        new Vector3D(1.387903112, 3.111183679, 0.292309951),
                        new Vector3D(89.7123, -57.7476, 152.8728));
            }

            /// <summary>
            /// Left inboard rotation (in radians if no negation): 1.387897444 -0.030299067 -2.849177405
            /// Left inboard translation: (89.7123, -57.7476, -152.8728);
            /// </summary>
            public static Vector3D LeftInboard(ImagePoint point, double yValue)
            {
                return Inboard(
                        point,
                        yValue,
                        new Vector3D(1.387897444, -0.030299067, -2.849177405),
                        new Vector3D(89.7123, -57.7476, -152.8728));
            }

            /// <summary>
            /// Translation is relative to it's corresponding inboard camera. For
            /// right camera, the rotation and translation are relative to the gunpack.
            /// </summary>
            public static Vector3D RightOutboard(ImagePoint point, double yValue)
            {
                return Outboard(
                        point,
                        yValue,
                        new Vector3D(-0.325805004, -2.221097048, 1.809615487),
                        new Vector3D(88.9, -107.829, 1021.6954));
            }

            /// <summary>
            /// Translation is relative to it's corresponding inboard camera. For
            /// left camera, the rotation and translation are relative to the right outboard camera.
            /// </summary>
            public static Vector3D LeftOutboard(ImagePoint point, double yValue)
            {
                return Outboard(
                        point,
                        yValue,
                        new Vector3D(0.325805004, -0.920492848, 1.809615487),
                        new Vector3D(88.9, -107.829, -1021.6954));
            }
        }

        /// <summary>
        /// Falcon inboard uses a 2596x2048 sensor with focal length 28.9622. Outboard uses a
        /// 1280x1024 sensor with 9.0439, so outboard pixels are centred at (640, 512).
        /// </summary>
        internal static class Falcon
        {
            private static Vector3D Inboard(ImagePoint point, double yValue, Vector3D rotation, Vector3D translation)
            {
                return ToWorld(
                        point,
                        yValue,
                        rotation,
                        translation,
                        28.9622,
                        new ImagePoint(2596.0, 2048.0));
            }

            private static Vector3D Outboard(ImagePoint point, double yValue, Vector3D rotation, Vector3D translation)
            {
                return ToWorld(
                        point,
                        yValue,
                        rotation,
                        translation,
                        9.0439,
                        new ImagePoint(1280.0, 1024.0));
            }

            /// <summary>
            /// Right inboard rotation (in radians if no negation): 1.3770678387343143 -3.1415443685680513 0.30528678771163914
            /// Right inboard translation: (55.2349, -67.7158, 158.9767);
            /// </summary>
            public static Vector3D RightInboard(ImagePoint point, double yValue)
            {
                return Inboard(
                        point,
                        yValue,
                        new Vector3D(1.3770678387343143, -3.1415443685680513, 0.30528678771163914),
                        new Vector3D(55.2349, -67.7158, 158.9767));
            }

            /// <summary>
            /// Left inboard rotation (in radians if no negation): 1.3770266978018313 0.000015411 -2.8363458152155223
            /// Left inboard translation: (55.2349, -67.7158, -158.9767);
            /// </summary>
            public static Vector3D LeftInboard(ImagePoint point, double yValue)
            {
                return Inboard(
                        point,
                        yValue,
                        new Vector3D(1.3770266978018313, 1.541109109577873e-05, -2.8363458152155223),
                        new Vector3D(55.2349, -67.7158, -158.9767));
            }

            /// <summary>
            /// Translation is relative to it's corresponding inboard camera. For
            /// right camera, the rotation and translation are relative to the inboard camera.
            /// RightOutboard R1:
            /// C   -0.017223878019238    -1.7177719722881482    1.9294052871895038; 3 114.899106175789    -60.8688961962997    448.788723136737;
            /// C   0.01725872750669244    -1.4237711858974647    1.9293759616057644; 4 114.899106175789    -60.8688961962997    -448.788723136737;
            /// </summary>
            public static Vector3D RightOutboard(ImagePoint point, double yValue)
            {
                return Outboard(
                        point,
                        yValue,
                        new Vector3D(-0.017223878019238414, -1.7177719722881482, 1.9294052871895038),
                        new Vector3D(114.8991, -60.8689, 448.7887));
            }

            /// <summary>
            /// Translation is relative to it's corresponding inboard camera. For
            /// left camera, the rotation and translation are relative to the right outboard camera.
            /// LeftOutboard
            /// C   0.01725872750669244    -1.4237711858974647    1.9293759616057644; 3 114.899106175789    -60.8688961962997    -448.788723136737;
            /// </summary>
            public static Vector3D LeftOutboard(ImagePoint point, double yValue)
            {
                return Outboard(
                        point,
                        yValue,
                        new Vector3D(0.01725872750669244, -1.4237711858974647, 1.9293759616057644),
                        new Vector3D(114.8991, -60.8689, -448.7887));
            }
        }
    }
}
