/*
 * Groups the per-camera wand samples captured for one frame with their matching world points; the
 * parameterless constructor starts both lists empty.
 */
using System.Collections.Generic;
using CommonNet.Math;

namespace CameraCalibrationNet.Calibration
{
	internal class WandSampleSet
	{
		public uint FrameID { get; set; }
		public List<WandSample> Samples { get; }
		public List<Vector3D> WorldPoints { get; }

		public WandSampleSet() : this( new List<WandSample>(), new List<Vector3D>() )
		{
		}
		
		public WandSampleSet( List<WandSample> samples, List<Vector3D> worldPoints )
		{
			this.Samples = samples;
			this.WorldPoints = worldPoints;
		}
	}
}
