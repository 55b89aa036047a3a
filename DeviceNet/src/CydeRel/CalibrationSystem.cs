/*
 * Runs a camera-device calibration session, from finding devices to writing a server-computed
 * result back to the chosen device. Commands refresh the list of TCP-connected devices and select
 * one by serial. They then start a wand capture, whose streamed sample sets are collected into the
 * shared WandSampleFile, and take a center-line and a ground-plane wand sample, with feedback on
 * where to move the wand. FinishCalibrationCommand checks those samples, uploads them, sends the
 * returned file to the device and asks the server for the mounted height. Three AutoResetEvent
 * gates keep refresh, connect and capture-related commands from overlapping, and all UI effects
 * are queued to the Unity main thread through the dispatcher and CalibrationMediator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using CameraCalibrationNet.Calibration;
using CommonNet.Math;
using DeviceNet.Channels.Net;
using DeviceNet.Data.Gch;
using DeviceNet.Devices;
using DeviceNet.Messaging;
using Newtonsoft.Json;
using UnityEngine;
using CydeRel.Services;

namespace CydeRel
{
    /// <summary>
    /// Drives the high-level user calibration and calibration feedback loop.
    /// </summary>
    internal class CalibrationSystem
    {
        /// <summary>
        /// Source of the devices. RefreshDevicesCommand and SetDeviceCommand read its Devices, and
        /// CheckDeviceList and CheckDeviceConnection call Refresh on it.
        /// </summary>
        private readonly DeviceManager deviceManager;
        /// <summary>
        /// The version and product name are read from Unity's Application once, in the constructor.
        /// Their only use is the Notes string that SetDeviceInfoToWandFile writes into the wand
        /// file.
        /// </summary>
        private readonly string applicationVersion;
        private readonly string applicationProductName;
        /// <summary>
        /// Wait after each of the two Refresh calls in CheckDeviceList, so every refresh spends at
        /// least 2000 ms there.
        /// </summary>
        private readonly int CheckDeviceListDelayMsec = 1000;
        /// <summary>
        /// Holds the current device serial during device refresh and connect
        /// </summary>
        public string CurrentDeviceSerial { get; private set; } = string.Empty;
        /// <summary>
        /// Subscription to the selected device's message stream, assigned by
        /// StartCalibrationCommand. SetDeviceInfoToWandFile disposes it once the device is found
        /// connected, and this happens before StartCalibrationCommand assigns the new one.
        /// </summary>
        private IDisposable tcpSubscription;
        /// <summary>
        /// Running counts of received sample sets in which each camera pair appeared, incremented
        /// together with the two following counters in HandleWandSampleDataMessage and written to
        /// the log.
        /// </summary>
        private int outboardSampleCount;
        private int leftInboardSampleCount;
        private int rightInboardSampleCount;
        /// <summary>
        /// Device chosen by SetDeviceCommand. It is null until a connected match is found, and
        /// again after ResetCalibrationProcess or ResetDeviceManager. Most commands test it through
        /// CheckDeviceConnection, which returns false for null.
        /// </summary>
        private GCHawk selectedDevice;
        /// <summary>
        /// HandleHeightResponse shows a warning popup when the server height falls outside the
        /// range from MinDeviceHeightMM to MaxDeviceHeightMM. The calibration is still reported as
        /// successful in that case.
        /// </summary>
        private const double MinDeviceHeightMM = 2743.2; // 9 feet
        private const double MaxDeviceHeightMM = 3302.0; // 11 feet
        /// <summary>
        /// Gives access to the calibration controller, which handles reconnects, updates the
        /// capture images and shows the height result.
        /// </summary>
        private readonly Locator locator;
        /// <summary>
        /// Holds the message of the most recent exception thrown during an upload attempt. Every
        /// TriggerOnCalibrationCompleted call passes it along, on success and on failure alike.
        /// </summary>
        private string uploadServerSamplesFailureException = null;
        /// <summary>
        /// Compared with the server result status, ignoring case, to stop the upload retries.
        /// CalibrationToken is sent in every CalibrationInfo.
        /// </summary>
        const string CompletedStatus = "Completed";
        const string CalibrationToken = "calibration";
        /// <summary>
        /// Degree limits for the center-line (azimuth) and ground-plane (orthogonal) captures.
        /// HandleRotationCorrection and IsLineInAcceptableRange both use them.
        /// </summary>
        const int SetCenterLineDegreeLimit = 20;
        const int SetGroundPlaneDegreeLimit = 20;
        /// <summary>
        /// Half-width of the window around each wand target point, in world-point units. For the
        /// center line, the accepted Z values run from -200 to 200 and the accepted X values from
        /// -950 to -550.
        /// </summary>
        const int CenterLineWandPadding = 200;
        const int GroundPlaneWandPadding = 200;
        /// <summary>
        /// Only TivaVersion is set. RefreshDevicesCommand compares each connected device against it
        /// with TivaVersionCompareTo.
        /// </summary>
        GchVersionData FalconMinVersion = new GchVersionData
        {
            TivaVersion = "1.7.0.0",
        };
        /// <summary>
        /// Maps a serial number to whether the device's Tiva version is at or above
        /// FalconMinVersion. Each refresh clears and refills it, and SetDeviceCommand reads it by
        /// serial, so a device must have been seen by a refresh before it can be selected.
        /// </summary>
        Dictionary<string, bool> falconFirmwareDict = new Dictionary<string, bool>();

        /// <summary>
        /// Devices that passed the last refresh: GCHawk instances with a connected TCP link.
        /// GetDeviceSerials, GetDeviceModels and ResetDeviceManager read from it.
        /// </summary>
        private readonly ObservableCollection<GCHawk> devices = new ObservableCollection<GCHawk>();
        /// <summary>
        /// Each gate starts signaled. A command claims one with WaitOne(0), which succeeds and
        /// resets the event only when it is signaled, and gives it back with Set. A second caller
        /// returns at once instead of waiting. startCalEvent is shared by the capture start, the
        /// orthogonal capture and finishing, and stays claimed from StartCalibrationCommand until
        /// CalibrationFinished arrives.
        /// </summary>
        private readonly AutoResetEvent refreshDevicesEvent = new AutoResetEvent(true);
        private readonly AutoResetEvent connectDeviceEvent = new AutoResetEvent(true);
        private readonly AutoResetEvent startCalEvent = new AutoResetEvent(true);

        /// <summary>
        /// Targets for the first world point of the wand in the center-line and ground-plane
        /// captures. The position correction methods compare only the X and Z components against
        /// them.
        /// </summary>
        private Vector3 CenterLineWandTargetWorldPoint = new Vector3(-750f, 0f, 0f);
        private Vector3 GroundPlaneWandTargetWorldPoint = new Vector3(-1250f, 0f, -500f);


        /// <summary>
        /// Creates a new instance of the CalibrationSystem class.
        /// </summary>
        public CalibrationSystem(DeviceManager devManager, Locator locator)
        {
            this.locator = locator;
            this.deviceManager = devManager;
            this.applicationVersion = Application.version;
            this.applicationProductName = Application.productName;

            // Initialize the data models.
            this.CalibrationDataModel = new CalibrationDataModel();
            // The data model starts with an empty WandSampleFile, which LoadCalibrationFile and
            // ResetCalibrationProcess later replace. The constructor also registers HandleAppQuit
            // on Application.quitting, so a stop command is sent when the application exits.
            this.CalibrationDataModel.SetWandSampleFile(new WandSampleFile());

            // Subscribe to the quitting event.
            Application.quitting += HandleAppQuit;
        }

        /// <summary>
        /// Gets or sets the zone data model.
        /// </summary>
        public OutboardZoneDataModel OutboardZoneDataModel { get; private set; }

        /// <summary>
        /// Gets or sets the inboard zone data model.
        /// </summary>
        public InboardZoneDataModel InboardZoneDataModelLeft { get; private set; }

        /// <summary>
        /// Right inboard zone model. Like the outboard and left models, it stays null until
        /// InitializeZoneDataModels runs with a device selected.
        /// </summary>
        public InboardZoneDataModel InboardZoneDataModelRight { get; private set; }

        /// <summary>
        /// Gets or sets the calibration data model.
        /// </summary>
        public CalibrationDataModel CalibrationDataModel { get; private set; }

        #region Properties
        /// <summary>
        /// Gets the selected device.
        /// </summary>
        public GCHawk GetSelectedDevice
        {
            get { return this.selectedDevice; }
        }

        /// <summary>
        /// Returns a list of device serials currently known.
        /// </summary>
        public List<string> GetDeviceSerials()
        {
            // Builds a new list on each call, in the collection's order, so the caller gets a
            // snapshot that does not follow later refreshes. GetDeviceModels walks the same order,
            // so index i in both lists names the same device as long as no refresh runs between
            // the two calls.
            var serials = new List<string>();
            foreach (var device in this.devices)
                serials.Add(device.DeviceInfo.SerialNumber);

            return serials;
        }

        /// <summary>
        /// Returns a list of device models currently known.
        /// </summary>
        public List<string> GetDeviceModels()
        {
            var models = new List<string>();
            foreach (var device in this.devices)
                models.Add(device.DeviceInfo.GetDeviceProductType().ToString());

            return models;
        }

        #endregion Properties
        #region Commands
        /// <summary>
        /// Executes the refresh devices command.
        /// </summary>
        public async void RefreshDevicesCommand()
        {
            // tookEvent lets the finally block release the gate only when this call claimed it. If
            // the early return also called Set, the gate would open while another refresh is still
            // running.
            bool tookEvent = false;
            try
            {
                // WaitOne(0) tests the gate without blocking. If a refresh already holds it, this
                // call returns at once and leaves the gate to that refresh.
                if (!this.refreshDevicesEvent.WaitOne(0))
                    return;
                tookEvent = true;

                // The list is emptied before the two-second CheckDeviceList wait, so
                // GetDeviceSerials returns nothing while a refresh is in progress.
                this.devices.Clear();
                bool deviceListPopulated = await CheckDeviceList();

                // The firmware map is rebuilt along with the device list. If a serial appears
                // twice, Add throws inside the inner try, and that device is logged and left out
                // of the list.
                falconFirmwareDict.Clear();
                foreach (IDevice dev in deviceManager.Devices)
                {
                    try
                    {
                        // Falcon Checking
                        if (dev is GCHawk device)
                        {
                            if (dev.Tcp.IsConnected)
                            {
                                // ConfigureAwait(false) lets the rest of the method, the finally
                                // block included, continue on a thread-pool thread. That is why
                                // the display trigger in finally goes through the dispatcher
                                // instead of being called directly.
                                GchVersionData verData = await device.Tcp.GetVersionData(DeviceNetConstants.DefaultTimeout).ConfigureAwait(false);

                                // A comparison result of zero or more records true for this
                                // serial, and anything below zero records false. SetDeviceCommand
                                // later passes that flag to the controller.
                                if(verData.TivaVersionCompareTo(FalconMinVersion) >= 0 )
                                {
                                    falconFirmwareDict.Add(device.DeviceInfo.SerialNumber, true);
                                } 
                                else
                                {
		                            falconFirmwareDict.Add(device.DeviceInfo.SerialNumber, false);
                                }

                                if (verData.TivaVersionCompareTo(CalibrationDataModel.TargetVersion) < 0)
                                {
                                    LogProcessor.Log(1, "CalibrationSystem", $"Cannot add {dev} because: does not match Firmware Version", false);
                                }

                                this.devices.Add(device);
                                LogProcessor.Log(1, "CalibrationSystem", $"Adding Device to List: {device} {device.DeviceInfo.SerialNumber}", false);
                            }
                            else
                            {
                                LogProcessor.Log(1, "CalibrationSystem", $"Cannot add {dev} because: TCP not connected", false);
                            }
                        }
                        else
                        {
                            LogProcessor.Log(1, "CalibrationSystem", $"Cannot add {dev} because: is not a GCHawk", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception for one device only skips that device, for example a
                        // version query that times out. The loop goes on with the next device.
                        Debug.Log(ex + "Error in refresh devices loop.");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Log(ex + "An error occurred during refresh devices.");
            }
            finally
            {
                if (tookEvent)
                    this.refreshDevicesEvent.Set();
                // The display trigger is queued on every exit, including the early return when
                // another refresh holds the gate. The UI then redraws from whatever the list holds
                // at that moment.
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnDisplayDevices());
            }
        }

        /// <summary>
        /// Executes the set device command.
        /// </summary>
        /// <param name="deviceSerial">The device serial.</param>
        public void SetDeviceCommand(string deviceSerial)
        {
            // The serial is stored before the gate is tested. A repeat call with the same serial
            // does nothing once a device is selected.
            if (deviceSerial != this.CurrentDeviceSerial || this.selectedDevice == null)
            {
                this.CurrentDeviceSerial = deviceSerial;
                try
                {
                    if (!this.connectDeviceEvent.WaitOne(0))
                        return;

                    // Searches the device manager directly, not the refreshed list, and takes the
                    // first connected GCHawk whose serial matches. If none matches, selectedDevice
                    // keeps its previous value.
                    foreach (IDevice d in this.deviceManager.Devices)
                    {
                        try
                        {
                            GCHawk device;

                            if (d is GCHawk tmpDevice)
                                device = tmpDevice;
                            else
                                continue;

                            if (device.Tcp.IsConnected && device.DeviceInfo.SerialNumber == this.CurrentDeviceSerial)
                            {
                                this.selectedDevice = device;
                                // The first argument is true for a non-Falcon device, and the
                                // second is the firmware flag from the last refresh. If the serial
                                // is missing from falconFirmwareDict, the indexer throws after
                                // selectedDevice has already been set, and the inner catch logs
                                // it.
                                locator.GetCalibrationController().SetAsPotentialDevice(!selectedDevice.IsFalcon, falconFirmwareDict[deviceSerial]);
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.Log(ex + "Error in device connection loop.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.Log(ex + "An error occurred during device connection.");
                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.NotConnectedToADevice));
                }
                finally
                {
                    this.connectDeviceEvent.Set();
                }
            }
        }

        //First Page Command
        public void ConnectToDeviceCommand()
        { 
            // Both a stored serial and a selected device are required. SetDeviceCommand stores the
            // serial even when no connected device matches, so a serial alone does not move the
            // user on.
            if (!string.IsNullOrEmpty(this.CurrentDeviceSerial) && this.selectedDevice != null)
            { 
                //all ok, ready to move to next page:
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnDeviceConnect());
                return;
            }
            else 
            {
                //things not all set: 
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnFailedDeviceConnect());
                return;
            }
        }

        /// <summary>
        /// Executes the start calibration command.
        /// </summary>
        public async void StartCalibrationCommand()
        {
            // releaseEvent is set only when the start fails. On success the gate stays claimed
            // until HandleCalibrationFinishedMessage calls Set, which keeps ProcOrthoWandCommand
            // and FinishCalibrationCommand out while the wand capture runs.
            bool releaseEvent = false;
            try
            {
                if (!this.startCalEvent.WaitOne(0))
                    return;

                var dev = this.selectedDevice;
                // SetDeviceInfoToWandFile is not awaited. It disposes the old subscription before
                // its first await, so that disposal happens before the new subscription is
                // assigned below. Its version query and field updates then finish in the
                // background.
                SetDeviceInfoToWandFile(dev);
                
                // Turns off Nagle's algorithm on the socket, so small command messages are sent at
                // once instead of being batched.
                dev.Tcp.Client.Client.NoDelay = true;
                // Every message from the device is passed to TcpReceiveHandler until this
                // subscription is disposed by a later SetDeviceInfoToWandFile.
                this.tcpSubscription = dev.Tcp.NetworkMessageObservable
                    .SubscribeOn(NewThreadScheduler.Default)
                    .Subscribe(TcpReceiveHandler);
                
                // The command has an empty payload. The traffic this class handles after it is
                // WandSampleData and CalibrationFinished, both routed through TcpReceiveHandler.
                await dev.Tcp.SendAsync(new Message(GchMessageID.StartCalibration, new byte[0]));
                LogProcessor.Log("CalibrationSystem", "Start wand capture command sent to device!", true);
            }
            catch (Exception ex)
            {
                // With no selected device, dev.Tcp throws a NullReferenceException after
                // SetDeviceInfoToWandFile has reported the problem. That case also ends here, with
                // the not-connected message and the gate released.
                LogProcessor.Log("CalibrationSystem", "An error occured during start wand capture command: " + ex.Message, true);
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.NotConnectedToADevice));
                releaseEvent = true;
            }
            finally
            {
                // We must release here to not block the next command forever
                if (releaseEvent)
                    this.startCalEvent.Set();
            }

        }

        /// <summary>
        /// Safely calls SetDeviceInfoToWandFile command on the thread it is called on.
        /// </summary>
        public void SetDeviceInfoToWandFileCommand()
        {
            // Uses whatever device is selected at call time. With none selected,
            // SetDeviceInfoToWandFile reports not connected and returns without changing the file.
            var device = this.selectedDevice;
            SetDeviceInfoToWandFile(device);
        }

        public void InitializeZoneDataModels()
        {
            // Does nothing without a selected device, so the zone models keep their earlier values
            // or stay null. The device type sets the outboard model's flag and picks the Falcon or
            // the Hawk inboard settings from CameraToWorldProcessor for the left and right models.
            if (this.selectedDevice != null)
            {
                bool isFalcon = selectedDevice.IsFalcon;
                this.OutboardZoneDataModel = new OutboardZoneDataModel(isFalcon);

                if (isFalcon == true)
                {
                    this.InboardZoneDataModelLeft = new InboardZoneDataModel(CameraToWorldProcessor.Falcon.LeftInboard, isFalcon);
                    this.InboardZoneDataModelRight = new InboardZoneDataModel(CameraToWorldProcessor.Falcon.RightInboard, isFalcon);
                }
                else
                {
                    this.InboardZoneDataModelLeft = new InboardZoneDataModel(CameraToWorldProcessor.Hawk.LeftInboard, isFalcon);
                    this.InboardZoneDataModelRight = new InboardZoneDataModel(CameraToWorldProcessor.Hawk.RightInboard, isFalcon);
                }
            }
        }

        public async void SetDeviceInfoToWandFile(GCHawk device)
        {
            // As an async void method, it cannot be awaited and its exceptions do not reach
            // callers. Everything before the first await runs in the caller: the connection check,
            // the reconnect hand-off and the disposal. The WandSampleFile fields are filled only
            // once the version query returns.
            bool isConnected = CheckDeviceConnection(device);

            if (isConnected == false)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.NotConnectedToADevice));
                locator.GetCalibrationController().HandleReconnectToDevice(this.CurrentDeviceSerial);
                LogProcessor.Log("CalibrationSystem", $"Failed to set WandSampleFile.DeviceInfo: {device} not connected", false);
                return;
            }

            tcpSubscription?.Dispose();

            // Get the latest version data.
            GchVersionData verData = await device.Tcp.GetVersionData(DeviceNetConstants.DefaultTimeout);
            // The notes become one comma-separated string of the form
            // AppName=product,AppVer=version,UserName=Windows account name. The device info
            // combines DeviceInfo fields with the Tiva, DSP and FPGA versions just read.
            WandSampleFile wandSampleFile = this.CalibrationDataModel.GetWandSampleFile;
            
            // Update the notes field.
            wandSampleFile.Notes = "AppName=" + this.applicationProductName 
                                        + ",AppVer=" + this.applicationVersion
                                        + ",UserName=" + WindowsIdentity.GetCurrent().Name;
            
            // Update the device info field.
            wandSampleFile.DeviceInfo = new WandSampleFileDeviceInfo
            {
                ModelNumber = device.DeviceInfo.ModelNumber,
                SerialNumber = device.DeviceInfo.SerialNumber,
                HWVersion = device.DeviceInfo.HWVersion,
                FirmwareVersion = verData.TivaVersion,
                DspVersion = verData.DspVersion,
                FpgaVersion = verData.FpgaVersion
            };

            // These two fixed values overwrite whatever the current file held, including a file
            // loaded by LoadCalibrationFile. The separation list has five entries, and the first
            // is 0.
            wandSampleFile.OriginToClosestPoint = new Vector3D(-28.175, 28.2702, 0);
            wandSampleFile.WandPointSeparations = new List<double>() { 0, 99.9998, 350.012, 599.9988, 850.011 };

            LogProcessor.Log("CalibrationSystem", $"Setting WandSampleFile.DeviceInfo: {device}", false);
        }

        /// <summary>
        /// Executes the stop calibration command.
        /// </summary>
        public async Task StopCalibrationCommand()
        {
            // Unlike the other commands this one returns a Task, so HandleAppQuit can await it. A
            // disconnected or missing device is reported and handed to the reconnect logic, and
            // nothing is sent.
            try
            {
                bool isConnected = CheckDeviceConnection(this.selectedDevice);

                if (isConnected == false)
                {
                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.NotConnectedToADevice));
                    locator.GetCalibrationController().HandleReconnectToDevice(this.CurrentDeviceSerial);
                }
                else
                { 
                    // The command has an empty payload. A send failure is caught below and shown
                    // to the user as not connected.
                    await this.selectedDevice.Tcp.SendAsync(new Message(GchMessageID.StopCalibration, new byte[0]));
                    LogProcessor.Log("Stop calibration command sent to device!");
                }
            }
            catch (Exception ex)
            {
                Debug.Log("An error occured while sending stop calibration command: " + ex.Message);
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.NotConnectedToADevice));
            }
        }

        /// <summary>
        /// Executes the zero azimuth wand command.
        /// </summary>
        public async void ProcZeroAziWandCommand()
        {
            bool tookEvent = false;
            try
            {
                WandSampleFile wandSampleFile = this.CalibrationDataModel.GetWandSampleFile;
                // CheckDeviceConnection returns false for a null device without posting a message,
                // so this branch's own message also covers the case where no device is selected.
                bool isConnected = CheckDeviceConnection(this.selectedDevice);

                if (isConnected == false)
                {
                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.NotConnectedToADevice));
                    locator.GetCalibrationController().HandleReconnectToDevice(this.CurrentDeviceSerial);
                }
                else
                {   
                    // This method sends a uint 0 and ProcOrthoWandCommand sends 1; both wait for a
                    // ProcessFloorWandResponse with a timeout value of 10000 and parse it the same
                    // way. ConfigureAwait(false) leaves the rest of the method off the main
                    // thread, so every UI update below is queued.
                    var netMsg = await this.selectedDevice.Tcp.SendReceiveAsync(new Message(GchMessageID.ProcessFloorWand, BitConverter.GetBytes((uint)0)), GchMessageID.ProcessFloorWandResponse, 10000).ConfigureAwait(false);
                
                    WandSampleProcessor.WandSampleResult result;
                    using (MemoryStream ms = new MemoryStream(netMsg.Message.Payload))
                    {
                        using (BinaryReader reader = new BinaryReader(ms))
                        {
                            // The parsed set replaces any earlier zero-azimuth set before it is
                            // validated, so a rejected capture stays in the wand file until the
                            // next attempt overwrites it.
                            wandSampleFile.ZeroAzimuthSampleSet = WandSampleProcessor.ProcessFloorWand(reader, out result);
                        }
                    }
                
                    // Samples from both camera 0 and camera 3 are required. Without them the
                    // capture is rejected before any geometry check.
                    bool cameraSetProperly = IsSampleUsingOutboardCameras(wandSampleFile.ZeroAzimuthSampleSet);
                    if (!cameraSetProperly)
                    {
                        Debug.LogError("Azimuth sample is missing necessary camera samples.");
                        UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorCenterLine));
                        UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetCenterLineImage(MessageComponent.MessageTypes.ErrorCenterLine));
                    } else
                    {
                        bool refinementRequired = false;
                        // Geometry feedback runs only for a Falcon whose firmware the controller
                        // reports as updated. The rotation is checked first, using WorldPoints[0]
                        // and [3], and the position of WorldPoints[0] is checked only when the
                        // angle passes. Each failed check has already queued its own message and
                        // image, so nothing more is shown here.
                        if (selectedDevice.IsFalcon && locator.GetCalibrationController().IsFalconFirmwareUpdated)
                        {
                            LogProcessor.Log("CalibrationSystem", "Azimuth wand correction enabled with WorldPoints.", true);

                            List<CommonNet.Math.Vector3D> worldPointList = wandSampleFile.ZeroAzimuthSampleSet.WorldPoints;
                            bool wandRotationRefinementRequired = HandleRotationCorrection(worldPointList, true);

                            if (!wandRotationRefinementRequired)
                            {
                                bool wandPositionRefinementRequired = HandleWandAzimuthPositionCorrection(worldPointList[0]);

                                if (wandPositionRefinementRequired)
                                {
                                    refinementRequired = true;
                                }
                            } else
                            {
                                refinementRequired = true;
                            }

                        } else
                        {
                            LogProcessor.Log("CalibrationSystem", "Azimuth wand correction disabled.", true);
                        }

                        // Without refinement, the device's result code decides. A Success set must
                        // then pass the two-dimensional line check, which needs exactly two
                        // samples, before the center line counts as set and TriggerOnCenterLineSet
                        // fires.
                        if (!refinementRequired) {
                            if (result == WandSampleProcessor.WandSampleResult.Success)
                            {
                                LogProcessor.Log("CalibrationSystem", "Capturing zero azimuth wand succeeded!", true);

                                LogProcessor.Log(1, "CalibrationSystem", $"Azimuth Sample Set: sample count = {wandSampleFile.ZeroAzimuthSampleSet.Samples.Count}", false);

                                string azimuthSampleString = GetSamplePointString(wandSampleFile.ZeroAzimuthSampleSet);
                                LogProcessor.Log(2, "CalibrationSystem", "Whole Set: " + azimuthSampleString, false);

                                bool setProperly = IsLineInAcceptableRange(wandSampleFile.ZeroAzimuthSampleSet, true, SetCenterLineDegreeLimit);
                                if (setProperly)
                                {
                                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.SuccessCenterLine));
                                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnCenterLineSet());
                                }
                                else
                                {
                                    LogProcessor.Log("CalibrationSystem", $"Azimuth wand capture not set properly! Code: {result} ({(uint)result})", true);
                                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorLineOutOfRange));
                                    UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetCenterLineImage(MessageComponent.MessageTypes.ErrorLineOutOfRange));
                                }
                            }
                            else
                            {
                                LogProcessor.Log("CalibrationSystem", $"An error occured during zero azimuth wand capture! Code: {result} ({(uint)result})", true);
                                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorCenterLine));
                                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetCenterLineImage(MessageComponent.MessageTypes.ErrorCenterLine));
                            }
                        }
                    }                
                }
            }
            catch (Exception ex)
            {
                // Any exception is only logged, including a timeout or a malformed response, and
                // the UI gets no message from this path.
                LogProcessor.Log("CalibrationSystem", "An error occured during Zero Azimuth command: " + ex.Message, true);
            }
            finally
            {
                // We must release here to not block the next command forever
                if (tookEvent)
                    this.startCalEvent.Set();
            }

        }

        /// <summary>
        /// Executes the proc ortho command.
        /// </summary>
        public async void ProcOrthoWandCommand()
        {
            bool tookEvent = false;
            try
            {
                // Claims the shared startCalEvent gate. It returns at once while a wand capture
                // started by StartCalibrationCommand is still running or while finishing is in
                // progress.
                if (!this.startCalEvent.WaitOne(0))
                { 
                    return;
                }
                tookEvent = true;
                
                WandSampleFile wandSampleFile = this.CalibrationDataModel.GetWandSampleFile;
                bool isConnected = CheckDeviceConnection(this.selectedDevice);

                if (isConnected == false)
                {
                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.NotConnectedToADevice));
                    locator.GetCalibrationController().HandleReconnectToDevice(this.CurrentDeviceSerial);
                }
                else
                {
                    // The uint 1 payload is the only difference from the zero-azimuth request. The
                    // response is parsed into OrthogonalSampleSet, which is replaced before
                    // validation, just as the zero-azimuth set is.
                    var netMsg = await this.selectedDevice.Tcp.SendReceiveAsync(new Message(GchMessageID.ProcessFloorWand, BitConverter.GetBytes((uint)1)), GchMessageID.ProcessFloorWandResponse, 10000).ConfigureAwait(false);
                
                    WandSampleProcessor.WandSampleResult result;
                    using (MemoryStream ms = new MemoryStream(netMsg.Message.Payload))
                    {
                        using (BinaryReader reader = new BinaryReader(ms))
                        {
                            wandSampleFile.OrthogonalSampleSet = WandSampleProcessor.ProcessFloorWand(reader, out result);
                        }
                    }
                
                    // As for the center line, samples from both camera 0 and camera 3 are required
                    // before any geometry check.
                    bool cameraSetProperly = IsSampleUsingOutboardCameras(wandSampleFile.OrthogonalSampleSet);
                    if (!cameraSetProperly)
                    {
                        Debug.LogError("Orthogonal sample is missing necessary camera samples.");
                        UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorGroundPlane));
                        UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetGroundPlaneImage(MessageComponent.MessageTypes.ErrorGroundPlane));
                    } else
                    {
                        bool refinementRequired = false;
                        if (selectedDevice.IsFalcon && locator.GetCalibrationController().IsFalconFirmwareUpdated)
                        {
                            LogProcessor.Log("CalibrationSystem", "Orthogonal wand correction enabled with WorldPoints.", true);

                            // The ground-plane rotation test measures the line against the right
                            // axis instead of forward, and the position test uses the ground-plane
                            // target (-1250, 0, -500).
                            List<CommonNet.Math.Vector3D> worldPointList = wandSampleFile.OrthogonalSampleSet.WorldPoints;
                            bool wandRotationRefinementRequired = HandleRotationCorrection(worldPointList, false);

                            if (!wandRotationRefinementRequired)
                            {
                                // wand ended not in front, but was angle is OK, so maybe translate wand right, left, down, or up
                                bool wandPositionRefinementRequired = HandleWandOrthogonalPositionCorrection(worldPointList[0]);

                                if (wandPositionRefinementRequired)
                                {
                                    refinementRequired = true;
                                }
                            } else
                            {
                                refinementRequired = true;
                            }

                        } else
                        {
                            LogProcessor.Log("CalibrationSystem", "Orthogonal wand correction disabled.", true);
                        }

                        // When no refinement is needed, a Success result must still pass
                        // IsLineInAcceptableRange against Vector2.right before
                        // TriggerOnGroundPlaneSet fires.
                        if (!refinementRequired)
                        {
                            if (result == WandSampleProcessor.WandSampleResult.Success)
                            {
                                LogProcessor.Log("CalibrationSystem", "Capturing ortho plane wand succeeded!", true);

                                LogProcessor.Log(1, "CalibrationSystem", $"Ground Plan Sample Set: sample count = {wandSampleFile.OrthogonalSampleSet.Samples.Count}", false);

                                string orthoSampleString = GetSamplePointString(wandSampleFile.OrthogonalSampleSet);
                                LogProcessor.Log(2, "CalibrationSystem", "Whole Set: " + orthoSampleString, false);

                                bool setProperly = IsLineInAcceptableRange(wandSampleFile.OrthogonalSampleSet, false, SetGroundPlaneDegreeLimit);
                                if (setProperly)
                                {
                                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.SuccessGroundPlane));
                                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnGroundPlaneSet());
                                }
                                else
                                {
                                    LogProcessor.Log("CalibrationSystem", $"Orthogonal wand capture not set properly! Code: {result} ({(uint)result})", true);
                                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorLineOutOfRange));
                                    UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetGroundPlaneImage(MessageComponent.MessageTypes.ErrorLineOutOfRange));
                                }
                            }
                            else
                            {
                                LogProcessor.Log("CalibrationSystem", $"An error occured during orthogonal wand capture! Code: {result} ({(uint)result})", true);
                                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorGroundPlane));
                                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetGroundPlaneImage(MessageComponent.MessageTypes.ErrorGroundPlane));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged without the component name. The gate claimed above is still released in
                // finally.
                LogProcessor.Log("An error occured during Orthogonal command: " + ex.Message);
            }
            finally
            {
                // We must release here to not block the next command forever
                if (tookEvent)
                    this.startCalEvent.Set();
            }
        }

        public async Task<bool> PerformInitialInternetCheck()
        {
            // A new service with a default configuration is built on every call. Any exception
            // from Ping yields false, whatever its cause.
            var hawkService = new HawkService(new HttpServiceConfiguration());

            try
            {
                await hawkService.Ping().ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion Commands

        #region FinishCalibration steps
        /// <summary>
        /// Step 1 of 7. A disconnected or missing device fails the step, and so does an exception
        /// from the check itself.
        /// </summary>
        private bool CheckForDeviceConnectionStep()
        {
            try
            {
                if (!CheckDeviceConnection(this.selectedDevice))
                {
                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.NotConnectedToADevice));
                    locator.GetCalibrationController().HandleReconnectToDevice(this.CurrentDeviceSerial);

                    Debug.LogError("  [1/7]: This calibration is invalid since no device is connected.");
                }
                else
                {
                    return true;
                }
            }
            catch (System.Exception exception)
            {
                Debug.LogError("Exception caught: " + exception.Message);
            }

            return false;
        }

        /// <summary>
        /// Step 2. More than one collected sample set is required, so a single set fails. A null
        /// CalibrationWand throws, the exception is caught, and the step returns false.
        /// </summary>
        private bool CheckForWandSamplesStep(CalibrationInfo calInfo)
        {
            try
            {
                if (calInfo.CalibrationWand.SampleSets != null && calInfo.CalibrationWand.SampleSetCount > 1)
                {
                    LogProcessor.Log($"  [2/7]: This calibration has the following number of wand sample sets: {calInfo.CalibrationWand.SampleSetCount}.");
                    return true;
                }

                Debug.LogError("  [2/7]: This calibration has invalid wand sample sets.");
            }
            catch (System.Exception exception)
            {
                Debug.LogError("Exception caught: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Step 3. The zero-azimuth set needs at least two samples. The check made during capture,
        /// IsLineInAcceptableRange, required exactly two.
        /// </summary>
        private  bool CheckForAzimuthStep(CalibrationInfo calInfo)
        {
            try
            {
                if (calInfo.CalibrationWand.ZeroAzimuthSampleSet != null && calInfo.CalibrationWand.ZeroAzimuthSampleSet.Samples.Count > 1)
                {
                    LogProcessor.Log($"  [3/7]: This calibration has the following number of ZeroAzimuth sample sets: {calInfo.CalibrationWand.ZeroAzimuthSampleSet.Samples.Count}.");
                    return true;
                }

                Debug.LogError("  [3/7]: This calibration has invalid ZeroAzimuth sample sets.");
            }
            catch (System.Exception exception)
            {
                Debug.LogError("Exception caught: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Step 4. This mirrors step 3 for the orthogonal set, but writes its failure to the log
        /// instead of Debug.LogError.
        /// </summary>
        private  bool CheckForOrthoStep(CalibrationInfo calInfo)
        {
            try
            { 
                if (calInfo.CalibrationWand.OrthogonalSampleSet != null && calInfo.CalibrationWand.OrthogonalSampleSet.Samples.Count > 1)
                {
                    LogProcessor.Log($"  [4/7]: This calibration has the following number of Orthogonal sample sets: {calInfo.CalibrationWand.OrthogonalSampleSet.Samples.Count}.");
                    return true;
                }

                LogProcessor.Log("  [4/7]: This calibration has invalid Orthogonal sample sets. Aborting.");
            }
            catch (System.Exception exception)
            {
                Debug.LogError("Exception caught: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Step 5 makes up to three attempts. An attempt whose result status equals Completed,
        /// ignoring case, ends the loop at once. Any other attempt, failed or not completed, is
        /// followed by a 3000 ms wait, so three misses take at least nine seconds. The method
        /// returns the result of the latest attempt that returned normally, whatever its status.
        /// That result is null if no attempt returned or the latest carried no result.
        /// </summary>
        private async Task<CalibrationResult> AttemptServerSampleUpload()
        {
            int retry = 0;
            int numOfRetries = 3;
            int retryWaitDelay = 3000;
            CalibrationResult calResult = null;
            var wandSampleFile = this.CalibrationDataModel.GetWandSampleFile;
            var hawkService = new HawkService(new HttpServiceConfiguration());
            var calInfo = new CalibrationInfo
            {
                CalibrationWand = wandSampleFile,
                Token = CalibrationToken
            };

            while (retry < numOfRetries)
            {
                try
                {
                    var requestResponse = await hawkService.StartCalibration(calInfo).ConfigureAwait(false);
                    calResult = requestResponse.CalibrationResult;
                    if (string.Equals(calResult?.Status, CompletedStatus, StringComparison.CurrentCultureIgnoreCase))
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(string.Format("Attempt [{0} failure: {1}", retry, e.Message));
                    this.uploadServerSamplesFailureException = e.Message;
                }

                retry++;
                await Task.Delay(retryWaitDelay).ConfigureAwait(false);
            }
            return calResult;
        }

        /// <summary>
        /// Step 6. A non-blank error string from the device throws, so the step fails through the
        /// caller's catch. Non-Falcon devices are reset afterwards, and a failed reset is only
        /// logged. A whitespace-only string passes this test and is returned, and the caller's
        /// IsNullOrEmpty test then treats it as an error.
        /// </summary>
        private async Task<string> AttemptToUpdateDevice(byte[] calibrationResultFile)
        {
            // Sends success file to device
            string sendCalibrationFileError = await this.selectedDevice.Tcp.SendCalibrationFile(calibrationResultFile, this.selectedDevice.IsFalcon).ConfigureAwait(false);

            if (!String.IsNullOrWhiteSpace(sendCalibrationFileError))
            {
                LogProcessor.Log("  [6/7]: Unable to send successful calibration file to the device");
                throw new Exception("Calibration completed, but failed to send to device!  Details: " + sendCalibrationFileError);
            }
            LogProcessor.Log("  [6/7]: Successful calibration file sent to the device");

            if (this.selectedDevice.IsFalcon == false)
            { 
                try
                {
                    await this.selectedDevice.Tcp.ResetDevice( DeviceNetConstants.DefaultTimeout ).ConfigureAwait(false);
                        
                } 
                catch
                {
                    LogProcessor.Log("CalibrationSystem", "Exception in successful calibration, but failed to reset device", false);
                }

                LogProcessor.Log("CalibrationSystem", "Calibration sent to device, restarting...", false);
            }

            return sendCalibrationFileError;
        }

        /// <summary>
        /// Step 7 passes the currently selected device to HandleHeightResponse.
        /// </summary>
        private async Task<double?> AttemptServerHeightResponse(HawkService service, CalibrationResult calResult)
        {
            return await HandleHeightResponse(service, this.selectedDevice, calResult);
        }
        #endregion Finish calibration steps

        /// <summary>
        /// Executes a manual finish calibration command.
        /// </summary>
        public async void FinishCalibrationCommand()
        {
            LogProcessor.Log("====================================================", true);
            LogProcessor.Log("Begin FinishCalibrationCommand()", true);
            // These flags record which steps passed. The catch prints them, so the log shows where
            // finishing stopped.
            bool tookEvent = false;
            bool deviceConnectionVerification = false;
            bool wandSamplesVerification = false;
            bool azimuthVerification = false;
            bool orthoVerification = false;
            string sendCalibrationFileToDeviceError = null;
            CalibrationResult calResult = null;
            double? deviceHeightMM = null;

            try
            {
                // If the gate is held, for example because the wand capture has not finished, the
                // UI is told the calibration failed and every result is still null.
                if (!this.startCalEvent.WaitOne(0))
                {
                    UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnCalibrationCompleted(
                        false,
                        calResult,
                        deviceHeightMM,
                        this.uploadServerSamplesFailureException,
                        sendCalibrationFileToDeviceError));
                    LogProcessor.Log("Calibration Failed");
                    return;
                }
                tookEvent = true;
                
                var hawkService = new HawkService(new HttpServiceConfiguration());
                var wandSampleFile = this.CalibrationDataModel.GetWandSampleFile;
                CalibrationInfo calInfo = new CalibrationInfo
                {
                    CalibrationWand = wandSampleFile,
                    Token = CalibrationToken
                };

                // Each step must pass before the next runs. A false result is turned into an
                // exception, so every failure reaches the single catch below.
                deviceConnectionVerification =  CheckForDeviceConnectionStep();
                if (deviceConnectionVerification == false) { throw new Exception("Unable to verify device"); }

                wandSamplesVerification = CheckForWandSamplesStep(calInfo);
                if (wandSamplesVerification == false) { throw new Exception("Unable to verify want samples"); }

                azimuthVerification = CheckForAzimuthStep(calInfo);
                if (azimuthVerification == false) { throw new Exception("Unable to verify azimuth sample"); }

                orthoVerification = CheckForOrthoStep(calInfo);
                if (orthoVerification == false) { throw new Exception("Unable to verify ortho sample"); }

                calResult = await AttemptServerSampleUpload();
                if (calResult == null) { throw new Exception("Unable to verify server upload step"); }

                // The result file arrives as Base64 text. A null or malformed File makes
                // FromBase64String throw, which also ends in the catch.
                var calibrationResultFile = Convert.FromBase64String(calResult?.File);

                sendCalibrationFileToDeviceError = await AttemptToUpdateDevice(calibrationResultFile);
                if (!String.IsNullOrEmpty(sendCalibrationFileToDeviceError)) { throw new Exception(@"Unable to verify device update due to the following error: " + sendCalibrationFileToDeviceError); }

                //   - server based check for height:
                deviceHeightMM = await AttemptServerHeightResponse(hawkService, calResult);
                if (deviceHeightMM == null) { throw new Exception("Unable to server height response"); }
            }
            catch (System.Exception exception)
            {
                Debug.LogError("Calibration failed with this exception: " + exception.Message);
                Debug.LogError(string.Format("[1/7]: deviceConnectionVerification pass: {0}", deviceConnectionVerification));
                Debug.LogError(string.Format("[2/7]: wandSamplesVerification pass: {0}", wandSamplesVerification));
                Debug.LogError(string.Format("[3/7]: azimuthVerification pass: {0}", azimuthVerification));
                Debug.LogError(string.Format("[4/7]: orthoVerification pass: {0}", orthoVerification));
                Debug.LogError(string.Format("[5/7]: server upload pass: {0}", calResult != null));
                Debug.LogError(string.Format("[6/7]: update device pass: {0}", string.IsNullOrEmpty(sendCalibrationFileToDeviceError)));
                Debug.LogError(string.Format("[7/7]: height response pass: {0}", deviceHeightMM.HasValue));

                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnCalibrationCompleted(
                        false,
                        calResult,
                        deviceHeightMM,
                        this.uploadServerSamplesFailureException,
                        sendCalibrationFileToDeviceError));
                LogProcessor.Log("CalibrationSystem", "Exception Caught: Failed to calibrate: ex.Message = '" + exception.Message + "'", false);
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().SetCalibrationHeightResult("Exception Caught: Failed to calibrate: ex.Message = '" + exception.Message + "'"));
            }
            finally
            {
                // We must release here to not block the next command forever
                if (tookEvent)
                    this.startCalEvent.Set();
            }
        }

        /// <summary>
        /// Asks the server for the most recent successful height for the device's model and serial.
        /// A non-blank Error is shown and null is returned, which FinishCalibrationCommand turns
        /// into a failure. Otherwise the height is returned and completion is reported as
        /// successful even when the height is out of range. For example, 3500 mm exceeds 3302.0, so
        /// the warning popup is queued before the success.
        /// </summary>
        private async Task<double?> HandleHeightResponse(HawkService service, GCHawk device, CalibrationResult calResult)
        {
            double? deviceHeightMM = null;
            var heightResponse = await service.GetMostRecentSuccessfulCalibrationHeight(device.DeviceInfo.ModelNumber, device.DeviceInfo.SerialNumber);
            if (!string.IsNullOrWhiteSpace(heightResponse.Error))
            {
                LogProcessor.Log("CalibrationSystem", "Failed to get device height from server.  Error: '" + heightResponse.Error + "'", false);
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().SetCalibrationHeightResult("Failed to get device height from server.  Error: '" + heightResponse.Error + "'"));
            }
            else
            {
                deviceHeightMM = heightResponse.HeightMM;
                if (deviceHeightMM < MinDeviceHeightMM || deviceHeightMM > MaxDeviceHeightMM)
                {
                    UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().DisplayHeightWarningPopup());
                }

                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().SetCalibrationHeightResult("The device is installed at " + heightResponse.HeightFriendly + "."));
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnCalibrationCompleted(true, calResult, deviceHeightMM, this.uploadServerSamplesFailureException, null));
            }

            return deviceHeightMM;
        }

        // Saves the current calibration to a file.
        public void SaveCalibrationFile()
        {
            // The file name is WandFileName + serial + FileFormat inside the calibration folder,
            // so each save for the same device overwrites the last one, since FileMode.Create
            // truncates. With no selected device the serial part is empty.
            try
            {
                GlobalVariablesManager.EnsureCalibrationFolderExists();

                WandSampleFile sampleFile = this.CalibrationDataModel.GetWandSampleFile;
                string serialNumber = this.selectedDevice != null ? this.selectedDevice.DeviceInfo.SerialNumber : "";

                string fileName = UniversalConstantMembers.WandFileName + serialNumber + UniversalConstantMembers.FileFormat; 
                string filePath = Path.Combine(GlobalVariablesManager.GetCalibrationFolderPath(), fileName);

                // Serialize the data to JSON
                string jsonString = "";
                // In debug mode the file holds only a JSON string literal, not the sample data.
                if (UniversalConstantMembers.DebugFlag)
                {
                    jsonString = JsonConvert.SerializeObject("Debug mode is enabled: Calibration file saved successfully.");
                }
                else
                {
                    jsonString = JsonConvert.SerializeObject(sampleFile);
                }
                
                // Save the JSON data to a file
                using (var fs = new FileStream(filePath, FileMode.Create))
                using (var writer = new StreamWriter(fs))
                {
                    writer.Write(jsonString);
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged. Callers such as ResetCalibrationProcess carry on
                // regardless.
                LogProcessor.Log("Failed to create config file: " + ex.Message);
            }
        }

        public void DeleteCurrentCalibrationFile()
        {
            try
            {
                string serialNumber = "";
                WandSampleFile sampleFile = this.CalibrationDataModel.GetWandSampleFile;
                if (this.selectedDevice != null) serialNumber = this.selectedDevice.DeviceInfo.SerialNumber;
                // The scan looks only at direct subfolders of persistentDataPath whose name starts
                // with CalibrationFolderName, and reads the integer after the last underscore. A
                // folder ending in _12 yields 12, and one whose last part is not an integer is
                // skipped.
                int highestNumber = 0;

                //Identify the current wand***_*** file corresponding to the user session
                string[] dirs = Directory.GetDirectories(Application.persistentDataPath);
                foreach (var dir in dirs)
                {
                    if (dir.Contains(UniversalConstantMembers.CalibrationFolderName))
                    {
                        //Extract the folder name from the full path
                        string folderName = Path.GetFileName(dir);

                        //Read the number after the last underscore of the calibration folder name
                        if (folderName.StartsWith(UniversalConstantMembers.CalibrationFolderName))
                        {
                            string numberStr = folderName.Split('_').LastOrDefault();

                            if (int.TryParse(numberStr, out int number))
                            {
                                if (number > highestNumber)
                                    highestNumber = number;
                            }
                        }
                    }
                }

                // The deleted name is the one SaveCalibrationFile writes: WandFileName + serial + FileFormat.
                string fileName = string.Format("{0}{1}{3}", UniversalConstantMembers.WandFileName,
                                                                  serialNumber,
                                                                  highestNumber,
                                                                  UniversalConstantMembers.FileFormat);
                string filePath = Path.Combine(GlobalVariablesManager.GetCalibrationFolderPath(), fileName);

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    LogProcessor.Log("CalibrationSystem",$"Deleted file created in the current session: {fileName}", false);
                }
                else
                {
                    // A missing file is thrown and caught below, so the only result is a Debug.Log
                    // line.
                    throw new FileNotFoundException($"No file found for serial number: {serialNumber} in the current session");
                }
            }
            catch (Exception ex)
            {
                Debug.Log("Failed to delete samples file: " + ex.Message);
            }
        }

        public void LoadCalibrationFile()
        {
            // Replaces the wand sample file with the newest saved file for the selected serial, or
            // with an empty one if none exists. The load event is raised directly, not through the
            // dispatcher, so listeners run on the caller's thread.
            string serialNumber = "";
            if (this.selectedDevice != null) serialNumber = this.selectedDevice.DeviceInfo.SerialNumber;

            this.CalibrationDataModel.SetWandSampleFile(LoadPreviousWandSampleFile(serialNumber));
            CalibrationMediator.TriggerOnLoadWandSampleFile();
        }

        public void ResetCalibrationProcess()
        {
            // The current file is saved before a fresh one is swapped in. In the other order, the
            // save would overwrite the stored samples with an empty file. Clearing selectedDevice
            // lets SetDeviceCommand accept the same serial again.
            SaveCalibrationFile();
            this.CalibrationDataModel.SetWandSampleFile(new WandSampleFile());
            this.selectedDevice = null;

            
            CalibrationMediator.TriggerOnReset();
        }

        /// <summary>
        /// TCP data received.
        /// </summary>
        public void TcpReceiveHandler(NetworkMessage message)
        {
            try
            {
                // Only WandSampleData and CalibrationFinished are acted on, and other message IDs
                // are ignored. An exception is logged by its message alone and does not reach the
                // subscription, so later messages keep arriving.
                if (message.Message.ID == GchMessageID.WandSampleData)
                    HandleWandSampleDataMessage(message.Message.Payload);
                else if(message.Message.ID == GchMessageID.CalibrationFinished)
                    HandleCalibrationFinishedMessage(message.Message.Payload);
            }
            catch (Exception ex)
            {
                Debug.Log(ex.Message);
            }
        }

        /// <summary>
        /// Handles wand sample data messages.
        /// </summary>
        /// <param name="payload">The message payload.</param>
        private void HandleWandSampleDataMessage(byte[] payload)
        {
            // These flags record which camera IDs appear in this set. IDs outside 0 to 3 fall
            // through the default case.
            bool sawCamera0 = false;
            bool sawCamera1 = false;
            bool sawCamera2 = false;
            bool sawCamera3 = false;
            // sawPair is true when any of the three camera pairs matches, and one set can match
            // several. For example, a set with cameras 0, 2 and 3 counts as outboard (0 and 3) and
            // as right inboard (0 and 2), but not as left inboard. So two counters rise and both
            // flags end up true.
            bool sawPair = false;

            bool isInboundSample = false;
            bool isOutboundSample = false;

            // This instance is replaced by the parsed set. A parse exception stores nothing and
            // goes up to TcpReceiveHandler.
            WandSampleSet newSampleSet = new WandSampleSet();
            using (MemoryStream ms = new MemoryStream(payload))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    newSampleSet = WandSampleProcessor.ProcessWandSampleSet(reader);
                }
            }
            
            // Made current on the main thread, just before its own messages, so each set is drawn even when
            // several arrive within one frame.
            UnityMainThreadDispatcher.Instance().Enqueue(() => { this.CalibrationDataModel.SetCurrentWandSampleSet(newSampleSet); CalibrationMediator.TriggerOnNetworkWandSampleMessage(); });
            // The set is added to SampleSets on the receiving thread, while the model's current
            // set is updated on the main thread. Every non-null set is kept, whether or not a
            // camera pair is found.
            AddCurrentSampleToWandSampleCollection(newSampleSet);

            // Check to see if any of the samples are used on zone data models.
            foreach (var wandSample in newSampleSet.Samples)
            {
                switch (wandSample.CameraID)
                {
                    case 0:
                        sawCamera0 = true;
                        break;
                    case 1:
                        sawCamera1 = true;
                        break;
                    case 2:
                        sawCamera2 = true;
                        break;
                    case 3:
                        sawCamera3 = true;
                        break;
                    default:
                        break;
                }
            }

            // If both camera 0 and 3 are used, update the outboard sample.
            if (sawCamera0 & sawCamera3)
            {
                // Applied to bools, & evaluates both sides, but it gives the same result as &&.
                sawPair = true;
                isOutboundSample = true;
                this.outboardSampleCount++;
            }

            // If both camera 3 and 1 are used, update the left inboard sample.
            if (sawCamera3 & sawCamera1)
            {
                sawPair = true;
                isInboundSample = true;
                this.leftInboardSampleCount++;
            }

            // If both camera 0 and 2 are used, update the right inboard sample.
            if (sawCamera0 & sawCamera2)
            {
                sawPair = true;
                isInboundSample = true;
                this.rightInboardSampleCount++;
            }

            if (sawPair)
            {
                // The UI is told only about sets that contain a pair. isInboundSample is true for
                // either inboard pair.
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnNetworkCalibrationPointSampleMessage(isInboundSample, isOutboundSample));
                WandSampleFile wsf = this.CalibrationDataModel.GetWandSampleFile;
                LogProcessor.Log("CalibrationSystem", $"Sample Sets count = {wsf.SampleSets.Count}, leftInboard {this.leftInboardSampleCount}, rightInboard {this.rightInboardSampleCount}", false);
            }
        }

        /// <summary>
        /// Handles the calibration finished message.
        /// </summary>
        private  void HandleCalibrationFinishedMessage(byte[] payload)
        {
            // The first four bytes are read as the status. A payload shorter than four bytes
            // throws here, before the gate is released, and TcpReceiveHandler only logs it.
            uint status = BitConverter.ToUInt32(payload, 0);
            
            LogProcessor.Log("CalibrationSystem", "Wand dance finished!", true);
            // Releases the startCalEvent gate that StartCalibrationCommand kept claimed, so
            // orthogonal capture and finishing can run again.
            this.startCalEvent.Set();
        }

        private WandSampleFile LoadPreviousWandSampleFile(string serialNumber)
        {
            // Get the path of the most recently modified file
            string folderPath = Application.persistentDataPath;
            // The search covers top-level subfolders of persistentDataPath whose path contains
            // CalibrationFolderName, matching files that end in serial + FileFormat. With an empty
            // serial, every file with that extension matches. The file with the newest last-write
            // time wins, and on equal times the first one found is kept.
            string previousFilePath = "";
            DateTime latestFileTime = DateTime.MinValue;
            string[] dirs = Directory.GetDirectories(folderPath);
            foreach (var dir in dirs)
            {
                if (dir.Contains(UniversalConstantMembers.CalibrationFolderName))
                {
                    string[] files = Directory.GetFiles(dir, "*" + serialNumber + UniversalConstantMembers.FileFormat);
                    foreach (var file in files)
                    {
                        DateTime fileTime = File.GetLastWriteTime(file);
                        if (fileTime > latestFileTime)
                        {
                            latestFileTime = fileTime;
                            previousFilePath = file;
                        }
                    }
                }
            }            

            // If there was a previous calibration file, set the wand sample file to the previous calibration file
            if (!string.IsNullOrEmpty(previousFilePath))
            {
                using (StreamReader sr = new StreamReader(previousFilePath))
                {
                    // The reader's stream is closed when the using block ends, after Open has
                    // returned the parsed file.
                    WandSampleFile result = WandSampleFile.Open(sr.BaseStream);
                    LogProcessor.Log("CalibrationSystem", "Loaded previous wand sample file from: " + previousFilePath, false);
                    return result;
                }
            }
            else
            {
                LogProcessor.Log("CalibrationSystem", "No previous wand sample file found for serial number: " + serialNumber, false);
                return new WandSampleFile();
            }
        }

        /// <summary>
        /// Checks for new devices.
        /// '</summary>
        private async Task<bool> CheckDeviceList()
        {
            // Refreshes twice, with a 1000 ms wait after each, so every call takes at least two
            // seconds. The result is always true.
            deviceManager.Refresh();
            await Task.Delay(CheckDeviceListDelayMsec);
            deviceManager.Refresh();
            await Task.Delay(CheckDeviceListDelayMsec);
            return true;
        }

        /// <summary>
        /// Checks if a device is connected over TCP.
        /// </summary>
        /// <returns></returns>
        private bool CheckDeviceConnection(GCHawk device)
        {
            // A null device gives false with no message, reset or refresh.
            if (device == null)
                return false;

            bool isConnected = device.Tcp.IsConnected;
            if (isConnected == true)
            {
                return true;
            }
            else
            {   
                // A disconnected device gets the not-connected message and then a reset through
                // .Result, which blocks the calling thread until ResetDevice completes. A manager
                // refresh follows. The method returns false whatever the reset returned.
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.NotConnectedToADevice));
                //Trying to Restart Device:
                bool isReset = device.Tcp.ResetDevice( DeviceNetConstants.DefaultTimeout ).Result;
                deviceManager.Refresh();
                return false;
            }
        }

        public void ResetDeviceManager()
        {
            try
            {
                // The selection is cleared before the devices are disconnected, and the list keeps
                // its entries. An exception from one device ends the loop, so later devices stay
                // connected.
                this.selectedDevice = null;

                // Existing device disconnects
                for (int i = 0; i < devices.Count; i++)
                    this.devices[i].Tcp.Disconnect();
            }
            catch (Exception ex)
            {
                Debug.Log(ex);
            }
        }

        /// <summary>
        /// Because the method is async void, it returns to Unity's quitting event at its first
        /// await.
        /// </summary>
        public async void HandleAppQuit()
        {
            // The stop command runs on a worker thread, and the devices are disconnected once it
            // has been sent.
            await Task.Run(() => StopCalibrationCommand());
            ResetDeviceManager();
        }

        private void AddCurrentSampleToWandSampleCollection(WandSampleSet currentSampleSet)
        {
            // A null set is skipped. Any other set is appended to the current wand file's
            // SampleSets.
            if (currentSampleSet != null)
            {
                WandSampleFile wandFile = this.CalibrationDataModel.GetWandSampleFile;
                wandFile.SampleSets.Add(currentSampleSet);
            }
        }

        private bool IsSampleUsingOutboardCameras( WandSampleSet sampleSet )
        {
            // True only when both camera 0 and camera 3 appear. An empty sample list gives false.
            bool saw_camId0 = false;
            bool saw_camId3 = false;

            foreach (var sample in sampleSet.Samples)
            {
                if (sample.CameraID == 0 )
				{
                    saw_camId0 = true;
                }
                else if( sample.CameraID == 3 )
				{
                    saw_camId3 = true;
                }
            }

            return saw_camId0 && saw_camId3;
        }

        /// <summary>
        /// Z is checked before X, and only the first axis outside its window is reported. For the
        /// center line, Z must lie from -200 to 200 and X from -950 to -550. For example, a top
        /// point with X -700 and Z 260 exceeds the Z limit and asks to move the wand left, and X is
        /// never checked. True means feedback has been queued.
        /// </summary>
        private bool HandleWandAzimuthPositionCorrection( Vector3D topDot )
        {
            if (topDot.Z < CenterLineWandTargetWorldPoint.z - CenterLineWandPadding)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandRight));
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetCenterLineImage(MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandRight));
                return true;
            } 
            else if (topDot.Z > CenterLineWandTargetWorldPoint.z + CenterLineWandPadding)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandLeft));
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetCenterLineImage(MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandLeft));
                return true;
            } 
            else if (topDot.X < CenterLineWandTargetWorldPoint.x - CenterLineWandPadding)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandUp));
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetCenterLineImage(MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandUp));
                return true;
            } 
            else if (topDot.X > CenterLineWandTargetWorldPoint.x + CenterLineWandPadding)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandDown));
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetCenterLineImage(MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandDown));
                return true;
            }

            return false;
        }

        /// <summary>
        /// The ground-plane windows are Z from -700 to -300 and X from -1450 to -1050. For example,
        /// a top point with X -1500 and Z -500 passes the Z checks, falls below the X minimum and
        /// asks to move the wand up.
        /// </summary>
        private bool HandleWandOrthogonalPositionCorrection(Vector3D topDot)
        {
            if (topDot.Z < GroundPlaneWandTargetWorldPoint.z - GroundPlaneWandPadding)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandRight));
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetGroundPlaneImage(MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandRight));
                return true;
            } 
            else if (topDot.Z > GroundPlaneWandTargetWorldPoint.z + GroundPlaneWandPadding)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandLeft));
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetGroundPlaneImage(MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandLeft));
                return true;
            } 
            else if (topDot.X < GroundPlaneWandTargetWorldPoint.x - GroundPlaneWandPadding)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandUp));
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetGroundPlaneImage(MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandUp));
                return true;
            } 
            else if (topDot.X > GroundPlaneWandTargetWorldPoint.x + GroundPlaneWandPadding)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandDown));
                UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetGroundPlaneImage(MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandDown));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses points 0 and 3, so the list needs at least four. The unit line from point 3 to
        /// point 0 is dotted with forward (center line) or right (ground plane), and the result is
        /// multiplied by 90. That gives 0 when the line is perpendicular to the axis and 90 when it
        /// runs along it. With a 20-degree limit, |dot| may be at most about 0.222. For example, a
        /// line along (1, 0, 0.5) normalizes to (0.894, 0, 0.447) and scores about 40.2 against
        /// forward, so ErrorLineOutOfRange is queued and true returned.
        /// </summary>
        private bool HandleRotationCorrection( List<Vector3D> points, bool isTargettingForwardOrientation)
        {
            Vector3 top = new Vector3((float) points[0].X, (float) points[0].Y, (float) points[0].Z);
            Vector3 bottom = new Vector3((float) points[3].X, (float) points[3].Y, (float) points[3].Z);

            Vector3 lineVector = (top - bottom).normalized;
            float dot;

            if (isTargettingForwardOrientation)
            {
                dot = Vector3.Dot(Vector3.forward, lineVector);
            } else
            {   // isTargettingDropPlaneOrientation
                dot = Vector3.Dot(Vector3.right, lineVector);
            }

            float degreesOff = Mathf.Abs(dot * 90);

            int limitToUse;
            if (isTargettingForwardOrientation)
            {
                limitToUse = SetCenterLineDegreeLimit;                                                               
            } else
            {   // isTargettingDropPlaneOrientation
                limitToUse = SetGroundPlaneDegreeLimit;
            }

            if ( degreesOff > limitToUse )
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.ErrorLineOutOfRange));
                if (isTargettingForwardOrientation)
                {
                    UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetCenterLineImage(MessageComponent.MessageTypes.ErrorLineOutOfRange));
                } else
                {   // isTargettingDropPlaneOrientation
                    UnityMainThreadDispatcher.Instance().Enqueue(() => locator.GetCalibrationController().UpdateSetGroundPlaneImage(MessageComponent.MessageTypes.ErrorLineOutOfRange));
                }
                return true;
            } 
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Exactly two samples are required, each with at least four points. The method averages
        /// point 0 of both samples and point 3 of both, using X and Y only, then takes the signed
        /// angle between that averaged line and up (azimuth) or right. It passes only when |angle|
        /// is strictly below degreesWithin. For example, a line from (0, 0) to (1, 1) is 45 degrees
        /// from up and fails a 20-degree limit.
        /// </summary>
        private bool IsLineInAcceptableRange( WandSampleSet set, bool azimuth, float degreesWithin )
        {
            if ( set == null ) return false;
            if ( set.Samples == null ) return false;
            if ( set.Samples.Count != 2 ) return false;

            Vector2 from = new Vector2();
            Vector2 to = new Vector2();

            var s1 = set.Samples[ 0 ];
            var s2 = set.Samples[ 1 ];

            from.x += (float) ( s1.Points[ 0 ].X );
            from.y += (float) ( s1.Points[ 0 ].Y );
            from.x += (float) ( s2.Points[ 0 ].X );
            from.y += (float) ( s2.Points[ 0 ].Y );
            from /= 2.0f;

            to.x += (float) ( s1.Points[ 3 ].X );
            to.y += (float) ( s1.Points[ 3 ].Y );
            to.x += (float) ( s2.Points[ 3 ].X );
            to.y += (float) ( s2.Points[ 3 ].Y );
            to /= 2.0f;

            Vector2 vec = ( to - from ).normalized;
            Vector2 targetVec = azimuth ? Vector2.up : Vector2.right;
            float angle = Vector2.SignedAngle( vec, targetVec );

            LogProcessor.Log("CalibrationSystem", $"angle = {angle}, azimuth = {azimuth};; "
                            + $"HANDLE VECTOR: {to}, TIP VECTOR: {from}", false);

            return Mathf.Abs( angle ) < degreesWithin;
        }

        private string GetSamplePointString(WandSampleSet set)
        {
            string setString = "";

            // pointNumber is not reset for each sample. Two samples of four points are labeled
            // point0 to point3 and then point4 to point7, and only X and Y are printed.
            int sampleNumber = 0;
            int pointNumber = 0;
            foreach (var sample in set.Samples)
            {
                setString += $" Sample {sampleNumber++}: (((";
                foreach (var p in sample.Points)
                {
                    setString += $" point{pointNumber++} ({p.X}, {p.Y})";
                }
                setString += ")))  ";
            }

            return setString;
        }

    }
}
