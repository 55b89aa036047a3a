/*
 * Coordinates cameras, recordings and previews. The constructor lists the video input devices into
 * a fixed array of clients. ActivateMultipleCameras chooses which monikers take part, and
 * StartRecording builds a Record with one recorder per chosen device, keeping it only if it
 * starts. Records are found by id for stopping, exporting, playback URLs and status, and they stay
 * in the list until Reset removes them. SetVideoBaseUri supplies the URIs that each new record
 * receives; they are null until it is called.
 */
using Accord.Video;
using Accord.Video.DirectShow;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SwingCameraZalrelor.Host;
using System.Web;

namespace SwingCameraZalrelor.SwingCamera
{
    public class WebCamController
	{
		public static readonly string[] NameUnsupportedDevices = { "DroidCam Source 2" };

		private WebCamClient[] _deviceList;
		public WebCamClient[] DeviceList { get => _deviceList; }

		private List<Record> _recordList = new List<Record>();
		private List<DevicePreview> _previewList = new List<DevicePreview>();

		private List<string> _recordingDeviceList;

		private string _baseUri;
		private string _converterUri;

		public WebCamController()
		{
			SearchDevices();
		}

		private void SearchDevices()
		{
			// Counts repeats per device name: the first "Cam" keeps its name, the second becomes
			// "Cam 1" and the third "Cam 2".
			Dictionary<string, int> yaPase = new Dictionary<string, int>();
			FilterInfoCollection videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);

			_deviceList = new WebCamClient[videoDevices.Count];
			int i = 0;

			foreach (FilterInfo videoDevice in videoDevices)
			{
				string name = "";
				if (yaPase.ContainsKey(videoDevice.Name))
				{
					yaPase[videoDevice.Name] += 1;
					name = videoDevice.Name + " " + yaPase[videoDevice.Name];
				}
				else
				{
					yaPase.Add(videoDevice.Name, 0);
					name = videoDevice.Name;
				}

				_deviceList[i] = new WebCamClient(
					name: name,
					realName: videoDevice.Name,
					monikerString: videoDevice.MonikerString,
					isSupported: !NameUnsupportedDevices.Contains(videoDevice.Name));
				i++;
			}
		}

		public List<string> ActivateMultipleCameras(List<string> cameraList)
		{
			var res = new List<string>();

			// Keeps the caller's list itself, so later changes to it affect the next recordings;
			// the returned list is always empty.
			_recordingDeviceList = cameraList;

			return res;
		}

		// returns recordId
		public Guid StartRecording(uint bufferSeconds)
		{
			if (_recordingDeviceList == null)
			{
				throw new Exception("There is no cameras actived");
			}

			Record record = new Record(_baseUri, _converterUri);

			// Matches devices to the chosen monikers; a moniker listed twice adds the same device
			// twice.
			foreach (WebCamClient device in _deviceList)
			{
				foreach (string moniker in _recordingDeviceList)
				{
					if (device.Moniker == moniker)
					{
						Logger.Log("Starting recording with " + device.Name);
						record.AddDevice(new DeviceRecorder(device, record.Id));
					}
				}
			}

			Logger.Log($"Current recording list: {_recordList.Count}");

			// An empty or null result from Start means success; a failed record is not kept, and
			// Guid.Empty is returned instead.
			if (String.IsNullOrEmpty(record.Start(bufferSeconds)))
			{
				_recordList.Add(record);
				return record.Id;
			}

			return Guid.Empty;
		}

		public void StopRecording(Guid recordId, uint bufferSeconds, DateTime impactTime, bool saveImages = false)
		{
			Record monitor = null;

			// Stops only the first record with this id; the record stays in the list afterwards.
			foreach (Record record in _recordList)
			{
				if (record.Id == recordId)
				{
					record.Stop(bufferSeconds, impactTime, saveImages);
					monitor = record;
					break;
				}
			}

			if (monitor == null)
			{
				Logger.LogError($"Error: RecordId: [{recordId}] was not found");
				return;
			}
		}

		public void ExportVideo(Guid recordId, string uri, string moniker)
		{
			// An unknown id does nothing.
			foreach (Record record in _recordList)
			{
				if (record.Id == recordId)
				{
					record.ExportVideo(uri, moniker);
				}
			}
		}

		public (string url,TimeSpan impactDurationTime) GetPlayVideoUrl(Guid recordId, string moniker)
		{
			var result = string.Empty;
			var impactDurationTime = TimeSpan.Zero;

			// An unknown id yields an empty URL and a zero duration.
			foreach (Record record in _recordList)
			{
				if (record.Id == recordId)
				{
					return record.GetUrlAndImpact(moniker);
				}
			}

			return (result, impactDurationTime);
		}

		public void SetVideoBaseUri(string uri, string converterPath)
		{
			_baseUri = uri;
			_converterUri = converterPath;
		}

		internal List<StatusModel> GetStatus()
		{
			List<StatusModel> list = new List<StatusModel>();
			// One entry for each record still in the list, including stopped ones.
			foreach (var record in _recordList)
			{
				list.Add(new StatusModel
				{
					RecordId = record.Id,
					IsRecording = record.IsRecording()
				});
			}

			return list;
		}

		/// <summary>
		/// Runs both counters concurrently, so the total time is about the longer one, roughly 4.5
		/// s. RunFiveNums returns false, so the logged result is false. Integer division truncates
		/// the time to 4.
		/// </summary>
		public async void TestParallelTasks()
		{
			Stopwatch watch = new Stopwatch();
			watch.Start();

			var tasks = new List<Task<bool>>();
			tasks.Add(RunTenNums());
			tasks.Add(RunFiveNums());

			var success = true;
			foreach (var result in await Task.WhenAll(tasks))
			{
				if (!result)
				{
					success = false;
					break;
				}
			}

			Logger.Log($"Finished: {success}");

			watch.Stop();
			var res = watch.ElapsedMilliseconds / 1000;
			Logger.Log($"Time: {res}");
		}

		private async Task<bool>
			RunTenNums()
		{
			// Nine iterations, logging 1 to 9.
			for (int i = 1; i < 10; i++)
			{
				Logger.Log($"RunTenNums.Num: {i}");
				await Task.Delay(500);
			}

			return true;
		}

		private async Task<bool>
			RunFiveNums()
		{
			for (int i = 10; i < 15; i++)
			{
				Logger.Log($"RunFiveNums.Num: {i}");

				await Task.Delay(500);
			}

			return false;
		}

		public void Reset(Guid recordId)
		{
			foreach (var record in _recordList)
			{
				// Guid.Empty selects every record. Each selected record is reset before it is
				// removed below.
				if (recordId == Guid.Empty || record.Id == recordId
					)
				{
					record.Reset();
				}
			}

			if (recordId == Guid.Empty)
			{
				_recordList.Clear();
			}
			else
			{
				_recordList.RemoveAll(x => x.Id == recordId);
			}

			Logger.Log("RecordList");
			foreach (var record in _recordList)
			{
				Logger.Log($"{record.Id}");
			}
		}

		internal void ReleaseDevices()
		{
			// Drops the tracked previews from the list, then releases every device.
			_previewList.Clear();
			foreach (var device in _deviceList)
			{
				device.Release();
			}
		}

		internal async void Stream(string moniker)
		{
			var data = new byte[0];
			// Opens its own capture device for the moniker, separate from the clients in
			// DeviceList.
			VideoCaptureDevice videoSource = new VideoCaptureDevice(moniker);
			HttpResponseMessage response = new HttpResponseMessage { Content = new ByteArrayContent(data) };
			videoSource.NewFrame += new NewFrameEventHandler((s, a) =>
			{
				using (MemoryStream ms = new MemoryStream())
				{
					try
					{
						// Saves a clone of the frame as BMP and disposes the clone afterwards; a
						// failing frame is only logged, and capture goes on.
						using (var bitmap = ((System.Drawing.Bitmap)a.Frame.Clone()))
						{
							bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
							data = ms.ToArray();
						}
					}
					catch (System.Exception e)
					{
						Logger.LogError($"FrameError: {e}");
					}

				}
			});
			videoSource.Start();

			// Polls every 100 ms while the current HTTP client stays connected; with no current
			// HttpContext the loop ends at once and capture is signalled to stop.
			while (HttpContext.Current?.Response.IsClientConnected == true)
			{
				await Task.Delay(100);
			}

			videoSource.SignalToStop();

			Logger.Log("streaming ended");
			response.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/x-mixed-replace; boundary=--boundary");
		}

		public DevicePreview GetPreview(string moniker)
		{
			// Returns the first preview with this moniker, or null.
			foreach (var item in _previewList)
			{
				if (item.Moniker == moniker)
				{
					return item;
				}
			}

			return null;
		}

		public async Task<DevicePreview> CreatePreview(string moniker)
		{
			foreach (var device in DeviceList)
			{
				if (device.Moniker == moniker)
				{
					var preview = new DevicePreview(device);

					// The preview is stored only when StartPreview returns an empty or null error.
					// Calling this twice for one moniker stores two previews.
					var error = await preview.StartPreview();
					if (string.IsNullOrEmpty(error))
					{
						_previewList.Add(preview);
						return preview;
					}
					return null;
				}
			}

			return null;
		}

		public bool StopPreview(string moniker)
		{
			// FindAll collects every preview for the moniker, so duplicate previews from repeated
			// CreatePreview calls are all stopped.
			var previews = _previewList.FindAll(x => x.Moniker == moniker);

			if (previews?.Count > 0)
			{
				foreach (var preview in previews)
				{
					preview.StopPreview();
					_previewList.Remove(preview);
				}
				Console.WriteLine($"Current amount of previews = {_previewList.Count}");
				return true;
			}

			Console.WriteLine($"Current amount of previews = {_previewList.Count}");
			return false;
		}

		public bool IsRecordFinished(Guid recordId)
		{
			foreach (var record in _recordList)
			{
				if (recordId == record.Id)
				{
					// A found record is finished once it no longer records; an unknown id returns false.
					return !record.IsRecording();
				}
			}

			Logger.Log($"The recordId: {recordId} was not found");
			return false;
		}
	}
}
