/*
 * Keeps the wand sample file currently loaded and the sample set selected from it, plus a fixed
 * target version; each setter replaces one of the two without touching the other.
 */
using System.Collections.Generic;
using CameraCalibrationNet.Calibration;
using DeviceNet.Data.Gch;

namespace CydeRel
{
	internal class CalibrationDataModel
	{
		public static readonly GchVersionData TargetVersion = new GchVersionData { TivaVersion = "1.0.6.0" };

		private WandSampleFile? wandSampleFile;
		private WandSampleSet? currentWandSampleSet = null;
		
		public List<WandSampleSet> GetWandSampleSets => wandSampleFile.SampleSets;

		public WandSampleSet? GetCurrentWandSampleSet => currentWandSampleSet;

		public WandSampleFile? GetWandSampleFile => wandSampleFile;

		public void SetWandSampleFile( WandSampleFile? newWandSampleFile )
			=> wandSampleFile = newWandSampleFile;

		public void SetCurrentWandSampleSet( WandSampleSet wandSampleSet )
			=> currentWandSampleSet = wandSampleSet;
	}
}
