using System;

namespace CommonNet.Math
{
    /// <summary>
    /// Ported code from void Zenlanix3dMatrix::create(double dYawRadians, double dPitchRadians, double dRollRadians)
    /// <para>
    /// To set this to an arbitrary position assembled from tilt angles of pitch, yaw and roll
    /// Remember pitch goes left and right
    /// Yaw goes up and down, and
    /// Roll goes around and around.
    /// </para><para>
    /// c11 c12 c13;
    /// c21 c22 c23;
    /// c31 c32 c33;
    /// </para>
    /// </summary>
    internal class Zenlanix3DMatrix
    {
        private readonly double[][] mMatrix;

        public Zenlanix3DMatrix()
        {
            // allocating memory in matrix
            mMatrix = new double[4][] { new double[4], new double[4], new double[4], new double[4] };
            // blank position by default
            Reset();
        }

        public Zenlanix3DMatrix(double yaw_radians, double pitch_radians, double roll_radians, bool reverse = false)
            : this()
        {
            if (reverse)
                SetReverse(yaw_radians, pitch_radians, roll_radians);
            else
                Set(yaw_radians, pitch_radians, roll_radians);
        }

        public Zenlanix3DMatrix(Vector3D in_rotations, bool reverse = false)
            : this()
        {
            if (reverse)
                SetReverse(in_rotations);
            else
                Set(in_rotations);
        }

        public Vector3D GetXAxis()
        {
            return new Vector3D
            {
                X = mMatrix[0][0],
                Y = mMatrix[1][0],
                Z = mMatrix[2][0],
            };
        }

        public Vector3D GetYAxis()
        {
            return new Vector3D
            {
                X = mMatrix[0][1],
                Y = mMatrix[1][1],
                Z = mMatrix[2][1],
            };
        }

        public Vector3D GetZAxis()
        {
            return new Vector3D
            {
                X = mMatrix[0][2],
                Y = mMatrix[1][2],
                Z = mMatrix[2][2],
            };
        }

        public void SetXAxis(Vector3D axis)
        {
            mMatrix[0][0] = axis.X;
            mMatrix[1][0] = axis.Y;
            mMatrix[2][0] = axis.Z;
        }

        public void SetYAxis(Vector3D axis)
        {
            mMatrix[0][1] = axis.X;
            mMatrix[1][1] = axis.Y;
            mMatrix[2][1] = axis.Z;
        }

        public void SetZAxis(Vector3D axis)
        {
            mMatrix[0][2] = axis.X;
            mMatrix[1][2] = axis.Y;
            mMatrix[2][2] = axis.Z;
        }

        /// <summary>
        /// Get a copy of this transposed 3D matrix
        /// </summary>
        /// <returns>A new transposed 3D matrix</returns>
        public Zenlanix3DMatrix Transposed()
        {
            var other = new Zenlanix3DMatrix(GetEulerAngles(), true);
            return other;
        }

        /// <summary>
        /// Orders transpose this matrix, which 
        /// effectively reverses direction.
        /// </summary>
        public void Transpose()
        {
            SetReverse(GetEulerAngles());
        }

        private void Set(double yaw_radians, double pitch_radians, double roll_radians)
        {
            SetYaw(yaw_radians);
            Pitch(pitch_radians);
            Roll(roll_radians);
        }

        public void Set(Vector3D in_rotations)
        {
            Set(in_rotations.Y, in_rotations.X, in_rotations.Z);
        }

        private void SetReverse(double yaw_radians, double pitch_radians, double roll_radians)
        {
            SetRoll(-roll_radians);
            Pitch(-pitch_radians);
            Yaw(-yaw_radians);
        }

        public void SetReverse(Vector3D in_rotations)
        {
            SetReverse(in_rotations.Y, in_rotations.X, in_rotations.Z);
        }

        private void Reset()
        {
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    if (c == r)
                        mMatrix[r][r] = 1.0;
                    else
                        mMatrix[r][c] = 0.0;
                }
            }
        }

        private void Zero()
        {
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    mMatrix[r][c] = 0.0;
                }
            }
        }

        /// <summary>
        /// Rotates an Vector3D given a current position
        /// </summary>
        /// <param name='in_vector'>
        /// The vector to be rotated
        /// </param>
        private void Rotate(ref Vector3D in_vector)
        {
            Vector3D incoming = in_vector;
            in_vector.X = incoming.X * mMatrix[0][0] + incoming.Y * mMatrix[0][1] + incoming.Z * mMatrix[0][2];
            in_vector.Y = incoming.X * mMatrix[1][0] + incoming.Y * mMatrix[1][1] + incoming.Z * mMatrix[1][2];
            in_vector.Z = incoming.X * mMatrix[2][0] + incoming.Y * mMatrix[2][1] + incoming.Z * mMatrix[2][2];
        }

        public Vector3D Rotate(Vector3D in_vector)
        {
            var incoming = in_vector;
            Rotate(ref incoming);
            return incoming;
        }

        /// <summary>
        /// Rotation about the X axis going left/right
        /// </summary>
        /// <param name='pitch_radians'>
        /// the angle in radians
        /// </param>
        private void SetPitch(double pitch_radians)
        {
            Reset();
            // optimization this function calculates sin and cos at the same time...
            double s, c;
            pitch_radians.SinCos(out s, out c);

            mMatrix[1][1] = c;
            mMatrix[1][2] = -s;
            mMatrix[2][1] = s;
            mMatrix[2][2] = c;
        }

        /// <summary>
        /// Rotation about the Y axis going up/down
        /// </summary>
        /// <param name='yaw_radians'>
        /// the angle in radians
        /// </param>
        private void SetYaw(double yaw_radians)
        {
            Reset();
            // optimization this function calculates sin and cos at the same time...
            double s, c;
            yaw_radians.SinCos(out s, out c);

            mMatrix[0][0] = c;
            mMatrix[0][2] = s;
            mMatrix[2][0] = -s;
            mMatrix[2][2] = c;
        }

        /// <summary>
        /// Rotation about the Z axis going around/around
        /// </summary>
        /// <param name='roll_radians'>
        /// the angle in radians
        /// </param>
        private void SetRoll(double roll_radians)
        {
            Reset();
            // optimization this function calculates sin and cos at the same time...
            double s, c;
            roll_radians.SinCos(out s, out c);

            mMatrix[0][0] = c;
            mMatrix[0][1] = -s;
            mMatrix[1][0] = s;
            mMatrix[1][1] = c;
        }

        /// <summary>
        /// Adds this rotation to the current matrix.
        /// Note that this is not an absolute operation, it is modifying the current matrix.
        /// Useful for applying a few rotations to a vector in order
        /// </summary>
        /// <param name='pitch_radians'>
        /// radians
        /// </param>
        private void Pitch(double pitch_radians)
        {
            var tempMatrix = new Zenlanix3DMatrix();
            tempMatrix.SetPitch(pitch_radians);
            Multiply(tempMatrix);
        }

        /// <summary>
        /// Adds this rotation to the current matrix.
        /// Note that this is not an absolute operation, it is modifying the current matrix.
        /// useful for applying a few rotations to a vector in order
        /// </summary>
        /// <param name='yaw_radians'>
        /// radians
        /// </param>
        private void Yaw(double yaw_radians)
        {
            var tempMatrix = new Zenlanix3DMatrix();
            tempMatrix.SetYaw(yaw_radians);
            Multiply(tempMatrix);
        }

        /// <summary>
        /// Adds this rotation to the current matrix.
        /// Note that this is not an absolute operation, it is modifying the current matrix.
        /// useful for applying a few rotations to a vector in order
        /// </summary>
        /// <param name='roll_radians'>
        /// radians
        /// </param>
        private void Roll(double roll_radians)
        {
            var tempMatrix = new Zenlanix3DMatrix();
            tempMatrix.SetRoll(roll_radians);
            Multiply(tempMatrix);
        }

        /// <summary>
        /// Multiplies the specified matrix by this matrix, and assigns it to this matrix
        /// </summary>
        /// <param name='matrix'>
        /// Matrix.
        /// </param>
        public void Multiply(Zenlanix3DMatrix matrix)
        {
            var tempMatrix = new Zenlanix3DMatrix();
            tempMatrix.Zero();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    for (int i = 0; i < 4; i++)
                        tempMatrix.mMatrix[r][c] += mMatrix[r][i] * matrix.mMatrix[i][c];
                }
            }

            // assign to current
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                    mMatrix[r][c] = tempMatrix.mMatrix[r][c];
            }
        }

        /// <summary>
        /// Returns a Vector3D of the euler angles in radians, derived from the matrix.
        /// <para>
        /// Data is laid out in GolfVectors such that
        /// X = Lateral axis = pitch
        /// Y = Frontal axis = yaw
        /// Z = Caudal axis = roll
        /// </para>
        /// <para>
        /// Data is laid out in GolfVectors such that
        /// X = Pitch
        /// Y = Yaw
        /// Z = Roll
        /// </para>
        /// <para>
        /// c11 c12 c13;
        /// c21 c22 c23;
        /// c31 c32 c33;
        /// </para>
        /// </summary>
        /// <returns>The rotation euler angles.</returns>
        public Vector3D GetEulerAngles()
        {
            double c11 = mMatrix[0][0];
            double c21 = mMatrix[1][0];
            double c31 = mMatrix[2][0];
            double c22 = mMatrix[1][1];
            double c13 = mMatrix[0][2];
            double c23 = mMatrix[1][2];
            double c33 = mMatrix[2][2];

            // manage any rounding errors that could cause asin NaN
            double temp = c23 < -1.0 ? -1.0 : (c23 > 1.0 ? 1.0 : c23);
            double pitch = System.Math.Asin(-temp);
            double yaw;
            double roll;
            if (System.Math.Abs(c23) < 0.99999)
            {
                yaw = System.Math.Atan2(c13, c33);
                roll = System.Math.Atan2(c21, c22);
            }
            else
            {
                yaw = System.Math.Atan2(-c31, c11);
                roll = 0.0;
            }

            return new Vector3D(pitch, yaw, roll);
        }
    }
}
