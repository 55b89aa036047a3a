/*
 * Holds the image points one camera reported for one frame, tagged with that frame and camera ID;
 * the default constructor starts empty with both IDs zero.
 */
using System.Collections.Generic;
using CommonNet.Math;

namespace CameraCalibrationNet.Calibration
{
	internal class WandSample
	{
		public uint FrameID { get; set; }
		public byte CameraID { get; set; }
		
		public List<ImagePoint> Points { get; }

		public WandSample() : this( new List<ImagePoint>(), 0, 0 )
		{
		}

		public WandSample( List<ImagePoint> points, uint frameID, byte cameraID )
		{
			this.FrameID = frameID;
			this.CameraID = cameraID;
			this.Points  = points;
		}
	}
}
