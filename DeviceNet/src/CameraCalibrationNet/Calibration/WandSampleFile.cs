/*
 * Reads and writes a wand calibration record as JSON through Json.NET, holding device details,
 * notes, wand geometry and sampled point sets. Each Open and Save overload narrows a filename to a
 * stream and a stream to a JSON reader or writer, so only the last overload calls the serializer.
 * CreateSharedSamples keeps only samples that all chosen cameras saw together and returns one list
 * per camera, aligned by index.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CommonNet.Math;
using Newtonsoft.Json;

namespace CameraCalibrationNet.Calibration
{
	internal class WandSampleFile
	{
		public WandSampleFileDeviceInfo DeviceInfo { get; set; }

		public string? Notes { get; set; }

		public int SampleSetCount => this.SampleSets?.Count ?? 0;

		public Vector3D OriginToClosestPoint { get; set; }

		public List<double> WandPointSeparations { get; set; }

		public List<WandSampleSet>? SampleSets { get; set; }

		public WandSampleSet ZeroAzimuthSampleSet { get; set; }

		public WandSampleSet OrthogonalSampleSet { get; set; }

		public WandSampleFile()
		{
			this.Notes = string.Empty;
			this.DeviceInfo = new WandSampleFileDeviceInfo();
			this.OriginToClosestPoint = new Vector3D();
			this.WandPointSeparations = new List<double>();
			
			this.SampleSets = new List<WandSampleSet>();
			this.ZeroAzimuthSampleSet = new WandSampleSet();
			this.OrthogonalSampleSet = new WandSampleSet();
		}
		
		public static WandSampleFile Open( string filename )
		{
			using var fileStream = File.Open( filename, FileMode.Open, FileAccess.Read, FileShare.Read );
			return Open( fileStream );
		}
		
		public static WandSampleFile Open( Stream stream )
		{
			// The final true leaves the caller's stream open after the reader is disposed, and the
			// earlier true lets a byte order mark choose the encoding.
			using var streamReader = new StreamReader( stream, Encoding.UTF8, true, 1024, true );
			using var jsonReader = new JsonTextReader( streamReader );

			return Open( jsonReader );
		}
		
		public static WandSampleFile Open( JsonReader reader )
		{
			// Null JSON values are skipped on read, so the defaults set by the constructor stay in
			// place for them.
			var js = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None };
			var model = js.Deserialize<WandSampleFile>( reader );
			return model;
		}
		
		public void Save( string filename )
		{
			using var fileStream = File.Open( filename, FileMode.Create, FileAccess.Write, FileShare.Read );
			Save( fileStream );
		}

		public void Save( Stream stream )
		{
			using var streamWriter = new StreamWriter( stream, Encoding.UTF8, 1024, true );
			using var jsonWriter = new JsonTextWriter( streamWriter );
			
			Save( jsonWriter );
		}
		
		public void Save( JsonWriter writer )
		{
			// Nulls are written out here, unlike on read, and the output is compact with no
			// indentation.
			var js = new JsonSerializer { NullValueHandling = NullValueHandling.Include, Formatting = Formatting.None };
			js.Serialize( writer, this );
		}
		
		public static List<WandSample>[] CreateSharedSamples( List<WandSample> samples, params byte[] camIDs )
		{
			// Fewer than two cameras yields an empty array, not one list per camera.
			if( camIDs.Length <= 1 )
				return System.Array.Empty<List<WandSample>>();
			
			samples = samples.OrderBy( x => x.FrameID ).ToList();

			int arrayCapacity = ( samples.Count / 2 ) + 1;
			List<WandSample>[] returnSamples = new List<WandSample>[camIDs.Length];
			for( int i = 0; i < camIDs.Length; i++ )
			{
				returnSamples[i] = new List<WandSample>( arrayCapacity );
			}
			
			var localSampleCache = new WandSample[camIDs.Length];
			uint currentFrameID = 0;
			foreach( var sample in samples )
			{
				// A new frame drops any partly filled cache, so a sample is only matched with
				// others from the same frame; the sort above is needed for this.
				if( sample.FrameID != currentFrameID )
				{
					for( int i = 0; i < camIDs.Length; i++ )
						localSampleCache[i] = null;
					
					currentFrameID = sample.FrameID;
				}

				int index = System.Array.IndexOf( camIDs, sample.CameraID );
				if( index != -1 )
				{
					localSampleCache[index] = sample;
				}
				
				// Once every camera slot is filled, the group is appended at the same index in
				// each list and the cache cleared; cameras {1,2} with frame 5 samples from both
				// give one entry per list.
				if( localSampleCache.Count( x => x == null ) <= 0 )
				{
					for( int i = 0; i < camIDs.Length; i++ )
					{
						returnSamples[i].Add( localSampleCache[i] );
						localSampleCache[i] = null;
					}
				}
			}

			return returnSamples;
		}
		
		public static List<WandSample>[] CreateSharedSamples( List<WandSampleSet> sampleSets, params byte[] camIDs )
		{
			if( camIDs.Length <= 1 )
				return System.Array.Empty<List<WandSample>>();
			
			int arrayCapacity = ( sampleSets.Count / 2 ) + 1;
			List<WandSample>[] returnSamples = new List<WandSample>[camIDs.Length];
			for( int i = 0; i < camIDs.Length; i++ )
			{
				returnSamples[i] = new List<WandSample>( arrayCapacity );
			}

			foreach( var sampleSet in sampleSets )
			{
				bool allCamsPresent = true;
				foreach( byte camID in camIDs )
				{
					// A set counts only if each listed camera has at least one sample in it.
					allCamsPresent = allCamsPresent && sampleSet.Samples.Exists( x => x.CameraID == camID );
					if( !allCamsPresent )
						break;
				}

				if( !allCamsPresent )
					continue;

				// Samples from unlisted cameras are skipped; a listed camera with two samples in
				// one set adds both.
				foreach( var sample in sampleSet.Samples )
				{
					int index = System.Array.IndexOf( camIDs, sample.CameraID );
					if( index == -1 )
						continue;

					returnSamples[index].Add( sample );
				}
			}

			return returnSamples;
		}

		public List<WandSample>[] CreateSharedSamples( params byte[] camIDs )
		{
			return CreateSharedSamples( this.SampleSets, camIDs );
		}
	}
}
