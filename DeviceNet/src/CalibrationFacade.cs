/*
 * Connects the calibration screen to a CalibrationSystem and draws its state in the Unity scene.
 * Start writes a default root config file if none exists, builds the CalibrationSystem on a
 * DeviceManager whose finder uses the config's discovery address or every local IPv4 address, then
 * readies five object pools. Most button handlers forward to CalibrationSystem commands behind a
 * null check. Zone data becomes pooled floor tiles and meshes, and sample sets become pooled point
 * markers and a wand pose. Completion counters are compared with thresholds set in InitializeZones
 * to raise mediator events, while Update eases the wand toward the pose that UpdateWandPosition
 * picks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CameraCalibrationNet.Calibration;
using CommonNet.Math;
using DeviceNet.Data;
using DeviceNet.Devices;
using CydeRel;
using static CydeRel.InboardZoneDataModel;
using static CydeRel.OutboardZoneDataModel;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/// <summary>
/// Calibration data arrives in millimeters and is multiplied by convertMillimetersToMeters. The
/// horizontal axes are remapped per source: sample points put data Z on Unity X and data X on Unity
/// Z, outboard zones put y on X and x on Z, and inboard polygons put negated z on X and x on Z.
/// Heights come from the constants below, not from the data.
/// </summary>
internal class CalibrationFacade : MonoBehaviour
    {
        #region serialized fields

        /// <summary>
        /// Supplies the point markers that LoadCalibrationPositions places for each sample set;
        /// ResetZones hands them back.
        /// </summary>
        [Header("Assign your Object pool controllers")] [SerializeField]
        private ObjectPoolingController calibrationPointPool;

        /// <summary>
        /// Supplies one tile per outboard (room) subzone in GenerateZones. An earlier set is
        /// returned before a new one is borrowed.
        /// </summary>
        [SerializeField] private ObjectPoolingController outboardGridPool;
        /// <summary>
        /// The left and right inboard pools are used in step: GenerateZones,
        /// ResetCalibrationProcess and the visibility setters index the right list with the left
        /// list's index.
        /// </summary>
        [SerializeField] private ObjectPoolingController inboardGridLeftPool;
        [SerializeField] private ObjectPoolingController inboardGridRightPool;
        /// <summary>
        /// Supplies the buttons in the device list. Slots stay in deviceSlots across refreshes and
        /// return to the pool only through ResetDisplayDevices.
        /// </summary>
        [SerializeField] private ObjectPoolingController deviceSlotPool;

        /// <summary>
        /// Posed every frame by HandleWandPositionLerping. LoadCalibrationPositions and ResetWand
        /// also set it directly.
        /// </summary>
        [Header("Assign the wand reference here")] [SerializeField]
        private GameObject wandReference;

        /// <summary>
        /// DisplayDevices moves each shown slot under this transform.
        /// </summary>
        [Header("Assign the parent for device slots")] [SerializeField]
        private Transform deviceSlotListParent;

        /// <summary>
        /// Set to the device count followed by " Devices" on every DisplayDevices call.
        /// </summary>
        [SerializeField] private Text DevicesCountText;

        /// <summary>
        /// Start gives each pool its storage transform. Calibration rays are also instantiated
        /// under this one.
        /// </summary>
        [Tooltip("Where to store the calibration point objects")] [SerializeField]
        private Transform calibrationPointStorage;

        [Tooltip("Where to store the outboard grid objects")] [SerializeField]
        private Transform outboardGridStorage;

        [Tooltip("Where to store the inboard grid right objects")] [SerializeField]
        private Transform inboardGridRightStorage;

        [Tooltip("Where to store the inboard grid left objects")] [SerializeField]
        private Transform inboardGridLeftStorage;

        /// <summary>
        /// Storage handed to deviceSlotPool in Start.
        /// </summary>
        [Tooltip("Where to store the devices objects")] [SerializeField]
        private Transform devicesStorage;

        /// <summary>
        /// GenerateCalibrationRay instantiates one copy per world point instead of drawing from a
        /// pool.
        /// </summary>
        [SerializeField] private GameObject calibrationRayPrefab;

        #endregion

        #region private members

        /// <summary>
        /// Marker objects from calibrationPointPool. The markers of sample set s start at index s ×
        /// WandSamplePoints, and the list only grows until ResetZones returns every marker and
        /// clears it.
        /// </summary>
        private readonly List<Transform> calibrationPositions = new();

        //store the transforms of the poolables we loaned from the outboard pool
        private List<Transform> outboardGridZoneTransforms = new();
        /// <summary>
        /// Kept parallel to outboardGridZoneTransforms, so index i in each list refers to the same
        /// tile. GenerateZones clears and refills it together with the transforms.
        /// </summary>
        private readonly List<CalibrationZoneComponent> outboardGridZoneCalComponents = new();
        /// <summary>
        /// Read by SetRoomZoneAreaVisibilty to show or hide the room tiles without deactivating
        /// them.
        /// </summary>
        private readonly List<MeshRenderer> outboardGridZoneMeshRenderer = new();

        //store the transforms of the poolables we loaned from the inboard pool
        private List<Transform> leftGridZoneTransforms = new();
        /// <summary>
        /// Paired by index with leftGridZoneTransforms. Both are replaced by new lists from the
        /// pools in GenerateZones.
        /// </summary>
        private List<Transform> rightGridZoneTransforms = new();
        /// <summary>
        /// Read by SetHittingAreaZoneVisibilty. The left and right renderer lists are toggled in
        /// one loop.
        /// </summary>
        private readonly List<MeshRenderer> leftGridZoneMeshRenderer = new();
        private readonly List<MeshRenderer> rightGridZoneMeshRenderer = new();
        /// <summary>
        /// Each entry receives the selected device's IsFalcon value in GenerateZones.
        /// </summary>
        private readonly List<CalibrationZoneComponent> leftGridZoneCalComponents = new();
        private readonly List<CalibrationZoneComponent> rightGridZoneCalComponents = new();
        /// <summary>
        /// Slots borrowed for the device list. Surplus slots are hidden, not returned, so a later
        /// refresh can reuse them.
        /// </summary>
        private readonly List<IPoolable> deviceSlots = new();

        /// <summary>
        /// Stays null if InitializeCalibrationSystem throws, which is why most commands check it
        /// first.
        /// </summary>
        private CalibrationSystem calibrationSystem;
        /// <summary>
        /// Found in Awake. Start needs it, because it is passed into the CalibrationSystem
        /// constructor.
        /// </summary>
        private Locator locator;
        /// <summary>
        /// Number of sample sets already drawn by LoadCalibrationPositions, so a later call draws
        /// only the newer sets. ResetZones sets it to 0.
        /// </summary>
        private int wandSampleSetsAlreadyRendered;

        /// <summary>
        /// Counts hitting-area subzone completions. HandleHittingAreaSubzoneCompleted compares it
        /// with hittingAreaZoneThreshold, which InitializeZones sets to the left plus right inboard
        /// tile count.
        /// </summary>
        private int currentCompletedHittingAreaZones;
        private int hittingAreaZoneThreshold;

        /// <summary>
        /// Counts room subzone completions against roomZoneThreshold, which InitializeZones sets to
        /// the outboard tile count.
        /// </summary>
        private int currentCompletedRoomZones;
        private int roomZoneThreshold;

        /// <summary>
        /// Together with the counters above, these flags are set by the handlers and cleared only
        /// by ResetZones.
        /// </summary>
        private bool isHittingAreaMapped;
        private bool isRoomMapped;
        private bool isCenterLineSet;
        private bool isGroundPlaneSet;
        /// <summary>
        /// True from the start of Refresh until DisplayDevices finishes, or until Refresh fails.
        /// While it is true, further Refresh calls return at once.
        /// </summary>
        private bool isRefreshing;

        /// <summary>
        /// For example, a point at 2500 mm becomes 2.5 m.
        /// </summary>
        private const float convertMillimetersToMeters = 0.001f;
        /// <summary>
        /// Height of zone tiles and point markers, −2.9 m after conversion.
        /// </summary>
        private const int ZoneFloorPositionY = -2900;
        /// <summary>
        /// The wand's first point is placed at −2.65 m and its last at −2.4 m, so the first point
        /// sits 0.25 m below the last.
        /// </summary>
        private const int WandStartPositionMaxHeightY = -2650;
        private const int WandEndPositionMaxHeightY = -2400;
        /// <summary>
        /// Number of marker slots budgeted per sample set, both when sizing calibrationPositions
        /// and when finding where drawing resumes.
        /// </summary>
        private const int WandSamplePoints = 4;
        private const int DesiredServerEndpoint = 0;

        /// <summary>
        /// Start and end positions of the wand lerp. Both begin at zero, which
        /// HandleWandPositionLerping replaces with a fixed fallback pose.
        /// </summary>
        private Vector3 pointA;
        private Vector3 pointB;

        // storing the quaternions for lerping rotation
        private Quaternion quaternionA = Quaternion.identity;
        /// <summary>
        /// Starting as identity keeps w at 1, so the lerp skips its w == 0 fallback before
        /// UpdateWandPosition first runs.
        /// </summary>
        private Quaternion quaternionB = Quaternion.identity;

        #endregion

        #region mutators

        /// <summary>
        /// These pass-throughs read calibrationSystem on every access, so they need
        /// InitializeCalibrationSystem to have succeeded.
        /// </summary>
        public List<WandSampleSet> GetWandSampleSets => calibrationSystem.CalibrationDataModel.GetWandSampleSets;
        public WandSampleSet GetCurrentWandSampleSet => calibrationSystem.CalibrationDataModel.GetCurrentWandSampleSet;
        public bool GetIsHittingAreaMapped => isHittingAreaMapped;
        public bool GetIsRoomMapped => isRoomMapped;
        public bool GetIsCenterLineSet => isCenterLineSet;
        public bool GetIsGroundPlaneSet => isGroundPlaneSet;
        public CalibrationSystem GetCalibrationSystem => calibrationSystem;

        #endregion

        #region debugging

        private const bool isDebugging = false;

        //lerping the wand
        private const float LerpDurationSec = 0.5f;
        /// <summary>
        /// Time in seconds since UpdateWandPosition restarted the lerp. Once it reaches
        /// LerpDurationSec (0.5 s), the wand is held at pointB.
        /// </summary>
        private float timeElapsed = 0;

        #endregion

        #region unity methods

        /// <summary>
        /// Runs before Start, so locator is ready when InitializeCalibrationSystem passes it to the
        /// CalibrationSystem.
        /// </summary>
        private void Awake()
        {
            locator = FindObjectOfType<Locator>();
        }

        /// <summary>
        /// The root config file must be written before InitializeCalibrationSystem reads it. The
        /// pools are readied only after the system exists.
        /// </summary>
        private void Start()
        {
            SetupRootConfigFile();

            InitializeCalibrationSystem();

            calibrationPointPool.InitializePool(calibrationPointStorage);
            outboardGridPool.InitializePool(outboardGridStorage);
            inboardGridLeftPool.InitializePool(inboardGridLeftStorage);
            inboardGridRightPool.InitializePool(inboardGridRightStorage);
            deviceSlotPool.InitializePool(devicesStorage);
        }

        /// <summary>
        /// The wand transform is written on every frame, even after the lerp has ended.
        /// </summary>
        private void Update()
        {
            HandleWandPositionLerping();
        }

        #endregion

        #region event invokers

        /// <summary>
        /// Returns an empty string when no device is selected. DisplayDevices and
        /// DisplaySelectedDevice compare slot text with this value.
        /// </summary>
        public string GetSelectedDevice()
        {
            string value = string.Empty;
            if (calibrationSystem.GetSelectedDevice != null)
                value = calibrationSystem.GetSelectedDevice.DeviceInfo.SerialNumber.ToString();
            return value;
        }

        /// <summary>
        /// Reads the serial that CalibrationSystem holds as current, which can differ from the
        /// selected device after ResetDeviceManager.
        /// </summary>
        public string GetPreviouslySelectedDevice()
        {
            return calibrationSystem.CurrentDeviceSerial;
        }

        #endregion

        #region network tests

        /// <summary>
        /// Awaits the system's own check. This needs calibrationSystem to be non-null.
        /// </summary>
        public async Task<bool> PerformInitialInternetCheck()
        {
            return await calibrationSystem.PerformInitialInternetCheck();
        }

        #endregion

        #region ui button commands

        public async void Refresh()
        {
            try
            {
                // A refresh already in progress blocks a new one. The flag is cleared at the end
                // of DisplayDevices, so that call must follow each refresh, or below when the
                // refresh fails before its search starts.
                if (isRefreshing)
                {
                    return;
                }

                isRefreshing = true;
                //deactivate current devices
                for (int i = 0; i < deviceSlots.Count; i++)
                {
                    // Every slot is hidden before the search, so a stale list is never shown
                    // during it.
                    deviceSlots[i].InitializePooledObject(false);
                }

                // The spinner started here is stopped in DisplayDevices.
                FindObjectOfType<RefreshAnimatorComponent>().BeginAnimation();
                calibrationSystem.ResetDeviceManager();
                GetSelectedDevice();
                locator.GetCalibrationController().HandleButtonNextButtonDisplay();
                // RefreshDevicesCommand runs on a thread-pool thread, so frames continue while
                // devices are searched. Nothing here fills the list afterwards; that is left to
                // DisplayDevices.
                await Task.Run(calibrationSystem.RefreshDevicesCommand);
            }
            catch (Exception e)
            {
                // Clearing the flag lets the next Refresh run after a failed one.
                Debug.Log(e);
                isRefreshing = false;
            }
        }

        /// <summary>
        /// The zone data models are rebuilt before the file is loaded into them.
        /// </summary>
        public void LoadCalibration()
        {
            if (calibrationSystem != null)
            {
                calibrationSystem.InitializeZoneDataModels();
                calibrationSystem.LoadCalibrationFile();
            }
        }

        public void DeleteCalibration()
        {
            if (calibrationSystem != null)
                calibrationSystem.DeleteCurrentCalibrationFile();
        }

        /// <summary>
        /// Each command from here to SaveCalibration is ignored when calibrationSystem is null.
        /// </summary>
        public void StartCalibration()
        {
            if (calibrationSystem != null)
            {
                calibrationSystem.StartCalibrationCommand();
            }
        }

        public void SetDeviceInfo()
        {
            calibrationSystem.SetDeviceInfoToWandFileCommand();
        }

        /// <summary>
        /// Stopping is requested only when a device is selected.
        /// </summary>
        public void StopCalibration()
        {
            if (calibrationSystem != null)
                if (calibrationSystem.GetSelectedDevice != null)
                    calibrationSystem.StopCalibrationCommand();
        }

        /// <summary>
        /// ProcZeroAziWandCommand sets the center line. HandleCenterLineSet records the result in
        /// isCenterLineSet.
        /// </summary>
        public void SetCenterLine()
        {
            if (calibrationSystem != null)
                calibrationSystem.ProcZeroAziWandCommand();
        }

        /// <summary>
        /// ProcOrthoWandCommand sets the ground plane, which HandleGroundPlaneSet records.
        /// </summary>
        public void SetGroundPlane()
        {
            if (calibrationSystem != null)
                calibrationSystem.ProcOrthoWandCommand();
        }

        public void SaveCalibration()
        {
            if (calibrationSystem != null)
                calibrationSystem.SaveCalibrationFile();
        }

        /// <summary>
        /// The controller is advanced before the system's finish command runs.
        /// </summary>
        public void FinishCalibration()
        {
            if (calibrationSystem != null)
            {
                locator.GetCalibrationController().HandleNext();
                calibrationSystem.FinishCalibrationCommand();
            }
        }

        /// <summary>
        /// Zone objects are deactivated directly, without going back to their pools, so
        /// GenerateZones can still return them later. Counters and flags are left for ResetZones.
        /// </summary>
        public void ResetCalibrationProcess()
        {
            for (int i = 0; i < outboardGridZoneTransforms.Count; i++)
            {
                outboardGridZoneTransforms[i].gameObject.SetActive(false);
            }

            for (int i = 0; i < leftGridZoneTransforms.Count; i++)
            {
                leftGridZoneTransforms[i].gameObject.SetActive(false);
                rightGridZoneTransforms[i].gameObject.SetActive(false);
            }

            if (calibrationSystem != null)
                calibrationSystem.ResetCalibrationProcess();
        }

        #endregion

        #region event handlers

        /// <summary>
        /// The equality test fires once, when the count reaches the threshold. For 3 left and 3
        /// right tiles the threshold is 6, so the sixth call sets the flag and a seventh does
        /// nothing more.
        /// </summary>
        public void HandleHittingAreaSubzoneCompleted()
        {
            currentCompletedHittingAreaZones++;

            //fire the event manually
            if (currentCompletedHittingAreaZones == hittingAreaZoneThreshold)
            {
                isHittingAreaMapped = true;

                // While a calibration file is loading, zones are marked complete silently: only
                // the flag is set, and LoadComplete announces the areas when loading ends.
                if (!locator.GetCalibrationController().GetIsLoading)
                    AnnounceHittingAreaCompleted();
            }
        }

        /// <summary>
        /// Raises the hitting-area event alone, or the combined event when the room is already
        /// mapped. Each event comes with its matching message.
        /// </summary>
        private void AnnounceHittingAreaCompleted()
        {
            if (!isRoomMapped)
            {
                CalibrationMediator.TriggerOnHittingAreaCompleted();
                CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.HittingAreaIsCompleted);
            }
            else
            {
                CalibrationMediator.TriggerOnHittingAndRoomAreaCompleted();
                CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.HittingAndRoomAreaIsCompleted);
            }
        }

        /// <summary>
        /// The room event is raised only once the hitting area is mapped. If the room finishes
        /// first, only the flag is set, and the hitting area's completion later raises the combined
        /// event through AnnounceHittingAreaCompleted.
        /// </summary>
        public void HandleRoomSubzoneCompleted()
        {
            currentCompletedRoomZones++;

            //fire the event manually
            if (currentCompletedRoomZones == roomZoneThreshold)
            {
                isRoomMapped = true;

                if (!locator.GetCalibrationController().GetIsLoading && isHittingAreaMapped)
                {
                    CalibrationMediator.TriggerOnRoomAreaCompleted();
                    CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.RoomIsCompleted);
                }
            }
        }

        /// <summary>
        /// Called when the center line has been set. The flag is read through GetIsCenterLineSet.
        /// </summary>
        public void HandleCenterLineSet() => isCenterLineSet = true;

        public void HandleGroundPlaneSet() => isGroundPlaneSet = true;

        #endregion

        #region public methods

        /// <summary>
        /// GenerateZones reads the selected device, so a device must be chosen first. The
        /// calibration folder must exist before the config file is copied into it.
        /// </summary>
        public void InitializeZones()
        {
            GenerateZones();
            GlobalVariablesManager.EnsureCalibrationFolderExists();
            SetupCurrentCalibrationConfigFile();

            //setted the visibility to true when we start so that the objects are fed the transforms
            for (int i = 0; i < outboardGridZoneTransforms.Count; i++)
                outboardGridZoneTransforms[i].GetComponent<IPoolable>().InitializePooledObject(true);

            // The left loop bound also indexes the right list.
            for (int i = 0; i < leftGridZoneTransforms.Count; i++)
            {
                leftGridZoneTransforms[i].GetComponent<IPoolable>().InitializePooledObject(true);
                rightGridZoneTransforms[i].GetComponent<IPoolable>().InitializePooledObject(true);
            }

            //we store this threshold value for when we want to know when to go back in the calibration process
            roomZoneThreshold = outboardGridZoneTransforms.Count;
            // Example: 4 left and 4 right polygons give a threshold of 8, which must be reached
            // exactly by HandleHittingAreaSubzoneCompleted.
            hittingAreaZoneThreshold = leftGridZoneTransforms.Count + rightGridZoneTransforms.Count;
        }

        /// <summary>
        /// Clears all progress so a new capture starts from zero. The point markers go back to
        /// their pool, and the wand is moved to its park position.
        /// </summary>
        public void ResetZones()
        {
            currentCompletedRoomZones = 0;
            currentCompletedHittingAreaZones = 0;
            wandSampleSetsAlreadyRendered = 0;
            isHittingAreaMapped = false;
            isRoomMapped = false;
            isCenterLineSet = false;
            isGroundPlaneSet = false;

            for (int i = 0, c = calibrationPositions.Count; i < c; i++)
            {
                // Markers return to the pool one by one. The list is cleared after the loop, so
                // LoadCalibrationPositions then borrows from an empty list again.
                calibrationPointPool.AddPoolable(calibrationPositions[i].GetComponent<IPoolable>());

                if (i < outboardGridZoneTransforms.Count)
                    outboardGridZoneTransforms[i].GetComponent<IPoolable>().InitializePooledObject(false);
                if (i < leftGridZoneTransforms.Count)
                {
                    leftGridZoneTransforms[i].GetComponent<IPoolable>().InitializePooledObject(false);
                    rightGridZoneTransforms[i].GetComponent<IPoolable>().InitializePooledObject(false);
                }
            }

            calibrationPositions.Clear();

            ResetWand();
        }

        /// <summary>
        /// Uses the first and last world points of the current sample set. The first point sets the
        /// wand's start height and the last point sets its end height. Example: a first point with
        /// X=1000 and Z=2000 gives a start of (2.0, −2.65, 1.0) m.
        /// </summary>
        public void UpdateWandPosition()
        {
            List<Vector3D> samplePoints = GetCurrentWandSampleSet.WorldPoints;

            int endIndexOfWorldPoints = samplePoints.Count - 1;

            Vector3 wandStartPosition = new Vector3((float)samplePoints[0].Z, WandStartPositionMaxHeightY,
                                          (float)samplePoints[0].X) *
                                      convertMillimetersToMeters;
            Vector3 wandEndPosition = new Vector3((float)samplePoints[endIndexOfWorldPoints].Z,
                                          WandEndPositionMaxHeightY,
                                          (float)samplePoints[endIndexOfWorldPoints].X) *
                                      convertMillimetersToMeters;

            // Points from the last point back to the first. When both share a horizontal position,
            // the difference is (0, −0.25, 0), which normalizes to straight down.
            Vector3 direction = (wandStartPosition - wandEndPosition).normalized;

            //start lerp
            timeElapsed = 0;

            // The lerp begins from the wand's present pose, so a new sample arriving mid-lerp
            // continues smoothly from where the wand is.
            pointA = wandReference.transform.position;
            pointB = wandEndPosition;
            quaternionA = wandReference.transform.rotation;
            quaternionB = Quaternion.LookRotation(direction);
        }

        /// <summary>
        /// Draws rays when either flag is set. The bitwise | evaluates both flags, which gives the
        /// same result as || here.
        /// </summary>
        public void GenerateCalibrationFromASample(bool isInbound, bool isOutboard)
        {
            WandSampleSet currentSample = GetCurrentWandSampleSet;

            //if we have inbound set, we're in the inbound zones, generate the ray for those
            if (isInbound | isOutboard)
            {
                GenerateCalibrationRay(currentSample);
            }

            //this result should never happen unless we remove the foot pedal restriction in  the CalibrationSystem class
            if (!isInbound && !isOutboard)
                Debug.LogError(
                    "A sample was generated with no valid inbound or outboard samples.  This should not occur.  Check the CalibrationSystem.cs");
        }

        /// <summary>
        /// Each world point becomes one ray instance at floor height, with its horizontal position
        /// taken from the data. For example, Z=1500 and X=−500 give (1.5, −2.9, −0.5) m.
        /// </summary>
        private void GenerateCalibrationRay(WandSampleSet currentSample)
        {
            List<Vector3D> currentPoints = currentSample.WorldPoints;

            for (int i = 0; i < currentSample.WorldPoints.Count; i++)
            {
                var worldPoint = new Vector3((float)currentPoints[i].Z,
                                     ZoneFloorPositionY, //setting this to floor position now
                                     (float)currentPoints[i].X) *
                                 convertMillimetersToMeters;
                Instantiate(calibrationRayPrefab, worldPoint, Quaternion.identity, calibrationPointStorage);
            }
        }

        /// <summary>
        /// Coroutine that draws only the sample sets added since the last call, one set per frame.
        /// It finishes through LoadComplete, including when no sets exist.
        /// </summary>
        public IEnumerator LoadCalibrationPositions()
        {
            List<WandSampleSet> wandSampleSets = GetWandSampleSets;

            if (wandSampleSets == null)
            {
                LoadComplete();
                yield break;
            }

            // Resumes after the sets already drawn. With 2 sets drawn, index starts at 8.
            int index = wandSampleSetsAlreadyRendered * WandSamplePoints;
            // A negative difference is how many more point objects the pool must supply. With 3
            // positions held and 2 sample sets of 4 points each, 3 - 8 = -5, so 5 more are
            // borrowed. A zero or positive value borrows nothing and keeps the extra objects.
            // Capture may add sets while this runs over several frames: the sets there now are drawn.
            int setCount = wandSampleSets.Count;
            var amountNeeded = calibrationPositions.Count - (setCount * WandSamplePoints);
            if (amountNeeded < 0)
            {
                // Borrows the shortfall from the pool. The positions added here are appended after
                // any that are already held.
                List<Transform> poolables = calibrationPointPool.GetTransformOfPoolables(Mathf.Abs(amountNeeded));
                for (int i = 0; i < poolables.Count; i++)
                {
                    calibrationPositions.Add(poolables[i]);
                }
            }

            //this is inbound and outbound point positions
            for (int i = wandSampleSetsAlreadyRendered; i < setCount; i++)
            {
                // Each world point gets the next marker, placed at floor height and then
                // activated.
                for (int x = 0; x < wandSampleSets[i].WorldPoints.Count; x++)
                {
                    var worldPoint = new Vector3((float)wandSampleSets[i].WorldPoints[x].Z,
                                         ZoneFloorPositionY, (float)wandSampleSets[i].WorldPoints[x].X) *
                                     convertMillimetersToMeters;
                    calibrationPositions[index].transform.position = worldPoint;
                    calibrationPositions[index].GetComponent<IPoolable>().InitializePooledObject(true);
                    index++;
                }

                // Same start and end calculation as UpdateWandPosition, applied to each set as it
                // is drawn.
                int endIndexOfWorldPoints = wandSampleSets[i].WorldPoints.Count - 1;

                Vector3 wandStartPosition = new Vector3((float)wandSampleSets[i].WorldPoints[0].Z,
                                                WandStartPositionMaxHeightY,
                                                (float)wandSampleSets[i].WorldPoints[0].X) *
                                            convertMillimetersToMeters;
                Vector3 wandEndPosition = new Vector3((float)wandSampleSets[i].WorldPoints[endIndexOfWorldPoints].Z,
                                              WandEndPositionMaxHeightY,
                                              (float)wandSampleSets[i].WorldPoints[endIndexOfWorldPoints].X) *
                                          convertMillimetersToMeters;

                Vector3 direction = (wandStartPosition - wandEndPosition).normalized;

                // The wand is set straight to the set's end pose, without a lerp.
                wandReference.transform.SetPositionAndRotation(
                    wandEndPosition,
                    Quaternion.LookRotation(direction)
                );
                // Waiting until the end of the frame spreads a file with many sets over several
                // frames.
                yield return new WaitForEndOfFrame();
            }

            // Uses the count read at the start, so sets added during drawing are picked up by the
            // next call.
            wandSampleSetsAlreadyRendered = setCount;

            LoadComplete();
        }

        /// <summary>
        /// Toggles renderers only, so the tiles stay active and keep their components running.
        /// </summary>
        public void SetHittingAreaZoneVisibilty(bool isVisible)
        {
            for (int i = 0; i < leftGridZoneMeshRenderer.Count; i++)
            {
                leftGridZoneMeshRenderer[i].enabled = isVisible;
                rightGridZoneMeshRenderer[i].enabled = isVisible;
            }
        }

        /// <summary>
        /// The loop runs over the transform count and indexes the renderer list, which
        /// GenerateZones fills with the same number of entries.
        /// </summary>
        public void SetRoomZoneAreaVisibilty(bool isVisible)
        {
            for (int i = 0; i < outboardGridZoneTransforms.Count; i++)
                outboardGridZoneMeshRenderer[i].enabled = isVisible;
        }

        #endregion

        #region utilities

        /// <summary>
        /// Randomlly chooses from two strings
        /// </summary>
        /// <param name="str1">First string to be chosen randomly</param>
        /// <param name="str2">Second string to be chosen randomly</param>
        /// <returns></returns>
        private string RandomBetweenStrings(string str1, string str2)
        {
            // Random.Range with int bounds excludes the maximum, so rand is 0 or 1.
            string[] arr = { str1, str2 };
            int rand = UnityEngine.Random.Range(0, arr.Length);
            return arr[rand];
        }

        #endregion

        #region device button methods

        /// <summary>
        /// Fills the device list from random values in simulated mode, or from the
        /// CalibrationSystem otherwise. The model list is indexed alongside the serial list, so
        /// both are read by the same index.
        /// </summary>
        public void DisplayDevices()
        {
            List<string> deviceSerials;
            List<string> deviceModels;

            if (GlobalVariablesManager.Instance._simulateDeviceButtons)
            {
                deviceSerials = GenerateRandomDeviceSerials(GlobalVariablesManager.Instance._numberButtonsToShow);
                deviceModels = GenerateRandomDeviceModels(GlobalVariablesManager.Instance._numberButtonsToShow);
            }
            else
            {
                deviceSerials = calibrationSystem.GetDeviceSerials();
                deviceModels = calibrationSystem.GetDeviceModels();
            }

            // A negative value is the number of extra slots needed. Example: 2 slots held and 5
            // serials give −3, so 3 are borrowed.
            var amountNeeded = deviceSlots.Count - deviceSerials.Count;

            DevicesCountText.text = deviceSerials.Count + " Devices";

            if (amountNeeded < 0)
            {
                //grab slots
                var slots = deviceSlotPool.GetPoolables(Mathf.Abs(amountNeeded));
                deviceSlots.AddRange(slots);
            }

            // Slots beyond the serial count are hidden, not returned, and stay in deviceSlots.
            for (int i = 0; i < deviceSlots.Count; i++)
            {
                if (i < deviceSerials.Count)
                {
                    var slot = deviceSlots[i].GetTransform().GetComponent<DeviceButtonComponent>();
                    slot.GetDeviceModelText().text = deviceModels[i];
                    slot.GetDeviceSerialText().text = deviceSerials[i];
                    // SetParent keeps world scale by default, so the local scale is reset
                    // afterwards.
                    slot.GetTransform().SetParent(deviceSlotListParent);
                    slot.GetTransform().localScale = Vector3.one;
                    slot.gameObject.SetActive(true);

                    // Only slots whose serial differs from the selected device go through
                    // InitializePooledObject(true). The selected device's slot is only set active.
                    if (slot.GetDeviceSerialText().text != GetSelectedDevice())
                    {
                        //  now we can reuse from the bottom
                        deviceSlots[i].InitializePooledObject(true);
                    }
                }
                else
                {
                    //deactivate the slot and keep the slot so its not destroyed
                    deviceSlots[i].InitializePooledObject(false);
                }
            }

            // Clears the flag that Refresh set. Ending the animation here pairs with
            // BeginAnimation in Refresh.
            isRefreshing = false;
            FindObjectOfType<RefreshAnimatorComponent>().EndAnimation();
        }

        /// <summary>
        /// Returns every slot to its pool. The next DisplayDevices must then borrow a fresh set.
        /// </summary>
        public void ResetDisplayDevices()
        {
            for (int i = 0; i < deviceSlots.Count; i++)
                deviceSlotPool.AddPoolable(deviceSlots[i]);
            deviceSlots.Clear();
        }

        /// <summary>
        /// The command runs first, so DisplaySelectedDevice marks the newly chosen serial.
        /// </summary>
        public void SetSelectedDevice(string deviceSerial)
        {
            calibrationSystem.SetDeviceCommand(deviceSerial);
            DisplaySelectedDevice();
            locator.GetCalibrationController().HandleButtonNextButtonDisplay();
        }

        public void ConnectToDevice()
        {
            calibrationSystem.ConnectToDeviceCommand();
        }

        #endregion

        #region wand control

        public void ResetWand()
        {
            // Fixed park position in meters, not millimeters.
            wandReference.transform.position = new Vector3(10, -2, -2);
            wandReference.transform.localRotation = Quaternion.Euler(Vector3.zero);
        }

        public void ActivateWand(bool active)
        {
            wandReference.SetActive(active);
        }

        #endregion

        #region private methods

        // Create the root config file in the persistent data folder if it doesn't exist yet.
        private void SetupRootConfigFile()
        {
            // Failures are only logged. InitializeCalibrationSystem then fails to read the file
            // and leaves calibrationSystem null.
            try
            {
                string rootConfigFile =
                    Path.Combine(Application.persistentDataPath,
                        UniversalConstantMembers.ConfigFileName + UniversalConstantMembers.FileFormat);

                if (!File.Exists(rootConfigFile))
                {
                    // A new ConfigurationDataModel holds the default settings written to disk,
                    // including its DiscoveryAddress.
                    var configDataModel = new ConfigurationDataModel();

                    string json = JsonConvert.SerializeObject(configDataModel);

                    // FileMode.Create overwrites any file that appears between the existence check
                    // and this line.
                    using (FileStream fileStream = new FileStream(rootConfigFile, FileMode.Create))
                    {
                        using (StreamWriter writeStream = new StreamWriter(fileStream))
                        {
                            writeStream.Write(json);
                        }
                    }

                    LogProcessor.Log("CalibrationFacade", $"Root Config file created => {rootConfigFile}", false);
                }
            }
            catch (Exception e)
            {
                LogProcessor.Log("CalibrationFacade", $"Failed create config file: {e.Message}", false);
            }
        }

        /// <summary>
        /// When working locally, we make sure there is a config file in the current calibration folder.  
        /// If it simply doesnt exist, then we copy it into the local folder from the root data directory.
        /// </summary>
        private void SetupCurrentCalibrationConfigFile()
        {
            // No exception handling: File.Copy throws if the root config file is missing. An
            // existing local file is never overwritten.
            var desiredLocalConfigPath = Path.Combine(GlobalVariablesManager.GetCalibrationFolderPath(),
                UniversalConstantMembers.ConfigFileName + UniversalConstantMembers.FileFormat);

            if (!File.Exists(desiredLocalConfigPath))
            {
                var rootConfigFile =
                    Path.Combine(Application.persistentDataPath,
                        UniversalConstantMembers.ConfigFileName + UniversalConstantMembers.FileFormat);

                File.Copy(rootConfigFile, desiredLocalConfigPath);
            }
        }

        /// <summary>
        /// Rebuilds every zone object from the current zone data models. The old objects are
        /// returned first, so repeated calls do not leak pooled objects.
        /// </summary>
        private void GenerateZones()
        {
            // The zones of an earlier connect or load go back to their pools first.
            outboardGridZoneTransforms.ForEach(zone => outboardGridPool.AddPoolable(zone.GetComponent<IPoolable>()));
            // Returns the inboard tiles to the pool each came from.
            leftGridZoneTransforms.ForEach(zone => inboardGridLeftPool.AddPoolable(zone.GetComponent<IPoolable>()));
            rightGridZoneTransforms.ForEach(zone => inboardGridRightPool.AddPoolable(zone.GetComponent<IPoolable>()));
            // The parallel component and renderer lists are cleared so their indexes line up with
            // the new transforms.
            outboardGridZoneCalComponents.Clear();
            outboardGridZoneMeshRenderer.Clear();
            leftGridZoneCalComponents.Clear();
            leftGridZoneMeshRenderer.Clear();
            rightGridZoneCalComponents.Clear();
            rightGridZoneMeshRenderer.Clear();

            // outboard area
            List<ZoneProcessor.SubZone> outboardSubZones = GetSubZones();
            // Borrows one tile per outboard subzone.
            outboardGridZoneTransforms = outboardGridPool.GetTransformOfPoolables(outboardSubZones.Count);

            // Requires a selected device. Every zone component gets the same IsFalcon value.
            var isFalcon = calibrationSystem.GetSelectedDevice.IsFalcon;

            for (int i = 0; i < outboardGridZoneTransforms.Count; i++)
            {
                outboardGridZoneCalComponents.Add(outboardGridZoneTransforms[i].GetComponent<CalibrationZoneComponent>());
                outboardGridZoneMeshRenderer.Add(outboardGridZoneTransforms[i].GetComponent<MeshRenderer>());
                outboardGridZoneCalComponents[i].IsFalcon = isFalcon;
            }

            // Centers each tile between its start and end and sizes it by width and height, 0.1 m
            // thick. Example: start (0, 0) and end (1000, 2000) mm give x = 1.0 m and z = 0.5 m.
            for (int i = 0; i < outboardSubZones.Count; i++)
            {
                ZoneProcessor.SubZone subZone = outboardSubZones[i];

                var zonePosition = new Vector3((subZone.EndPositionMillimeter.y + subZone.StartPositionMillimeter.y) *
                                               .5f,
                                       ZoneFloorPositionY, (subZone.EndPositionMillimeter.x +
                                                            subZone.StartPositionMillimeter.x) * .5f) *
                                   convertMillimetersToMeters;
                // 100 mm becomes a tile thickness of 0.1 m.
                var zoneScale =
                    new Vector3(subZone.WidthMillimeter, 100, subZone.HeightMillimeter) *
                    convertMillimetersToMeters;
                outboardGridZoneTransforms[i].position = zonePosition;
                outboardGridZoneTransforms[i].localScale = zoneScale;
                outboardGridZoneTransforms[i].GetComponent<IPoolable>().InitializePooledObject(true);
            }

            //inboard area
            var (subZonesLeft, subZonesRight) = GetPolygonSubZones();

            // The left and right lists are borrowed separately, one object per polygon.
            leftGridZoneTransforms = inboardGridLeftPool.GetTransformOfPoolables(subZonesLeft.Count);
            rightGridZoneTransforms = inboardGridRightPool.GetTransformOfPoolables(subZonesRight.Count);

            for (int i = 0; i < leftGridZoneTransforms.Count; i++)
            {
                leftGridZoneCalComponents.Add(leftGridZoneTransforms[i].GetComponent<CalibrationZoneComponent>());
                leftGridZoneMeshRenderer.Add(leftGridZoneTransforms[i].GetComponent<MeshRenderer>());
                leftGridZoneCalComponents[i].IsFalcon = isFalcon;
            }

            for (int i = 0; i < rightGridZoneTransforms.Count; i++)
            {
                rightGridZoneCalComponents.Add(rightGridZoneTransforms[i].GetComponent<CalibrationZoneComponent>());
                rightGridZoneMeshRenderer.Add(rightGridZoneTransforms[i].GetComponent<MeshRenderer>());
                rightGridZoneCalComponents[i].IsFalcon = isFalcon;
            }

            // Holds eight corners: 0–3 on the floor (bottom-left, bottom-right, top-right,
            // top-left) and 4–7 at 100 mm in the reverse order. The same array is refilled for
            // each mesh.
            var points = new Vector3[8];
            var inboardZoneScale = new Vector3(1, 1, 1);
            // Lifts the 0–100 mm mesh to −3.0 m, so its top sits at −2.9 m, level with
            // ZoneFloorPositionY.
            var inboardZonePosition = new Vector3(0, -3000, 0) * convertMillimetersToMeters;

            for (int i = 0; i < subZonesLeft.Count; i++)
            {
                ZoneProcessor.SubZonePolygon subZone = subZonesLeft[i];

                // The data's z is negated on Unity X, unlike the outboard tiles, and the data's y
                // is ignored.
                points[3] = new Vector3(-subZone.TopLeftWorldPositionMillimeters.z,
                                0,
                                subZone.TopLeftWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[2] = new Vector3(-subZone.TopRightWorldPositionMillimeters.z,
                                0,
                                subZone.TopRightWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[1] = new Vector3(-subZone.BottomRightWorldPositionMillimeters.z,
                                0,
                                subZone.BottomRightWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[0] = new Vector3(-subZone.BottomLeftWorldPositionMillimeters.z,
                                0,
                                subZone.BottomLeftWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[7] = new Vector3(-subZone.BottomLeftWorldPositionMillimeters.z,
                                100,
                                subZone.BottomLeftWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[6] = new Vector3(-subZone.BottomRightWorldPositionMillimeters.z,
                                100,
                                subZone.BottomRightWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[5] = new Vector3(-subZone.TopRightWorldPositionMillimeters.z,
                                100,
                                subZone.TopRightWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[4] = new Vector3(-subZone.TopLeftWorldPositionMillimeters.z,
                                100,
                                subZone.TopLeftWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                // The mesh is built in local space. The transform below only moves it to the
                // inboard height at unit scale.
                var mesh = leftGridZoneTransforms[i].GetComponent<CustomMeshComponent>();
                mesh.GenerateMesh(points);

                leftGridZoneTransforms[i].position = inboardZonePosition;
                leftGridZoneTransforms[i].localScale = inboardZoneScale;
                leftGridZoneTransforms[i].GetComponent<IPoolable>().InitializePooledObject(true);

                // The right polygon at the same index is built into the right tile with the same
                // corner layout.
                subZone = subZonesRight[i];

                points[3] = new Vector3(-subZone.TopLeftWorldPositionMillimeters.z,
                                0,
                                subZone.TopLeftWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[2] = new Vector3(-subZone.TopRightWorldPositionMillimeters.z,
                                0,
                                subZone.TopRightWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[1] = new Vector3(-subZone.BottomRightWorldPositionMillimeters.z,
                                0,
                                subZone.BottomRightWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[0] = new Vector3(-subZone.BottomLeftWorldPositionMillimeters.z,
                                0,
                                subZone.BottomLeftWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[7] = new Vector3(-subZone.BottomLeftWorldPositionMillimeters.z,
                                100,
                                subZone.BottomLeftWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[6] = new Vector3(-subZone.BottomRightWorldPositionMillimeters.z,
                                100,
                                subZone.BottomRightWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[5] = new Vector3(-subZone.TopRightWorldPositionMillimeters.z,
                                100,
                                subZone.TopRightWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                points[4] = new Vector3(-subZone.TopLeftWorldPositionMillimeters.z,
                                100,
                                subZone.TopLeftWorldPositionMillimeters.x) *
                            convertMillimetersToMeters;

                mesh = rightGridZoneTransforms[i].GetComponent<CustomMeshComponent>();
                mesh.GenerateMesh(points);

                rightGridZoneTransforms[i].position = inboardZonePosition;
                rightGridZoneTransforms[i].localScale = inboardZoneScale;
                rightGridZoneTransforms[i].GetComponent<IPoolable>().InitializePooledObject(true);
            }
        }

        /// <summary>
        /// Any failure is logged and leaves calibrationSystem null, which most commands then skip.
        /// </summary>
        private void InitializeCalibrationSystem()
        {
            try
            {
                string configPath = Path.Combine(Application.persistentDataPath,
                    UniversalConstantMembers.ConfigFileName + UniversalConstantMembers.FileFormat);
                // The null-conditional treats an empty or null config as having no discovery
                // address.
                string discoveryAddress = JsonConvert.DeserializeObject<ConfigurationDataModel>(File.ReadAllText(configPath))?.DiscoveryAddress;
                NetDeviceFinder deviceFinder;
                if (string.IsNullOrEmpty(discoveryAddress))
                {
                    // Without an address, the finder is given every IPv4 address of this host,
                    // each with port 0.
                    var portsToUse = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(a =>
                        a.AddressFamily == AddressFamily.InterNetwork).Select(a =>
                        new IPEndPoint(a, 0)).ToArray();

                    deviceFinder = new NetDeviceFinder(portsToUse);
                }
                else
                {
                    // IPAddress.Parse throws on a malformed address. The catch below handles it.
                    var address = IPAddress.Parse(discoveryAddress);
                    deviceFinder = new NetDeviceFinder(address, new IPEndPoint(address, 0));
                }

                var deviceManager = new DeviceManager(deviceFinder);

                calibrationSystem = new CalibrationSystem(deviceManager, locator);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error initializing calibration system: {ex}");
            }
        }

        /// <summary>
        /// Serials fall between 12345 and 99998, because the maximum is excluded. Duplicates are
        /// possible.
        /// </summary>
        private List<string> GenerateRandomDeviceSerials(int count)
        {
            List<string> serialList = new List<string>();
            for (int i = 0; i < count; i++)
            {
                int rand = Random.Range(12345, 99999);
                serialList.Add(rand.ToString());
            }

            return serialList;
        }

        /// <summary>
        /// Copies each outboard subzone's size and corners into a ZoneProcessor.SubZone, keeping
        /// their order.
        /// </summary>
        private List<ZoneProcessor.SubZone> GetSubZones()
        {
            List<OutboardZoneDataModel.OutboardSubZone> outboardSubZones =
                calibrationSystem.OutboardZoneDataModel.GetOutboardSubZones;

            List<ZoneProcessor.SubZone> subZones = new List<ZoneProcessor.SubZone>();

            for (int i = 0; i < outboardSubZones.Count; i++)
            {
                OutboardZoneDataModel.OutboardSubZone zone = outboardSubZones[i];

                subZones.Add(ZoneProcessor.GetSubZone(
                    zone.WidthMillimeter, zone.HeightMillimeter, zone.StartPositionMillimeter.X,
                    zone.StartPositionMillimeter.Y, zone.EndPositionMillimeter.X, zone.EndPositionMillimeter.Y));
            }

            return subZones;
        }

        /// <summary>
        /// Returns left and right polygons paired by index, because the right data model is read
        /// with the left loop's index.
        /// </summary>
        private (List<ZoneProcessor.SubZonePolygon>, List<ZoneProcessor.SubZonePolygon>) GetPolygonSubZones()
        {
            IReadOnlyList<InboardSubZonePolygon> allSubZonesLeft =
                calibrationSystem.InboardZoneDataModelLeft.InboardSubZonePolygons;
            IReadOnlyList<InboardSubZonePolygon> allSubZonesRight =
                calibrationSystem.InboardZoneDataModelRight.InboardSubZonePolygons;

            var subZonesLeft = new List<ZoneProcessor.SubZonePolygon>();
            var subZonesRight = new List<ZoneProcessor.SubZonePolygon>();

            for (int i = 0; i < allSubZonesLeft.Count; i++)
            {
                InboardSubZonePolygon zone = allSubZonesLeft[i];

                // The corners are passed as [X, Y, Z] arrays in the order top-left, bottom-right,
                // top-right, bottom-left.
                double[] topLeft =
                    { zone.TopLeftWorldPositionMillimeters.X, zone.TopLeftWorldPositionMillimeters.Y, zone.TopLeftWorldPositionMillimeters.Z };
                double[] bottomRight =
                    { zone.BottomRightWorldPositionMillimeters.X, zone.BottomRightWorldPositionMillimeters.Y, zone.BottomRightWorldPositionMillimeters.Z };
                double[] topRight =
                    { zone.TopRightWorldPositionMillimeters.X, zone.TopRightWorldPositionMillimeters.Y, zone.TopRightWorldPositionMillimeters.Z };
                double[] bottomLeft =
                    { zone.BottomLeftWorldPositionMillimeters.X, zone.BottomLeftWorldPositionMillimeters.Y, zone.BottomLeftWorldPositionMillimeters.Z };
                subZonesLeft.Add(ZoneProcessor.GetSubZonePolygon(topLeft, bottomRight, topRight, bottomLeft));

                zone = allSubZonesRight[i];

                topLeft = new[]
                {
                    zone.TopLeftWorldPositionMillimeters.X, zone.TopLeftWorldPositionMillimeters.Y, zone.TopLeftWorldPositionMillimeters.Z
                };

                bottomRight = new[]
                {
                    zone.BottomRightWorldPositionMillimeters.X, zone.BottomRightWorldPositionMillimeters.Y, zone.BottomRightWorldPositionMillimeters.Z
                };

                topRight = new[]
                {
                    zone.TopRightWorldPositionMillimeters.X, zone.TopRightWorldPositionMillimeters.Y, zone.TopRightWorldPositionMillimeters.Z
                };

                bottomLeft = new[]
                {
                    zone.BottomLeftWorldPositionMillimeters.X, zone.BottomLeftWorldPositionMillimeters.Y, zone.BottomLeftWorldPositionMillimeters.Z
                };

                subZonesRight.Add(ZoneProcessor.GetSubZonePolygon(topLeft, bottomRight, topRight, bottomLeft));
            }

            return (subZonesLeft, subZonesRight);
        }

        /// <summary>
        /// Each model name is chosen on its own, so the list can mix the two types in any
        /// proportion.
        /// </summary>
        private List<string> GenerateRandomDeviceModels(int count)
        {
            List<string> modelList = new List<string>();
            for (int i = 0; i < count; i++)
            {
                modelList.Add(RandomBetweenStrings(DeviceProductType.GCHawk.ToString(),
                    DeviceProductType.Falcon.ToString()));
            }

            return modelList;
        }

        private void LoadComplete()
        {
            // Loading is ended before announcing, matching the GetIsLoading checks in the
            // completion handlers.
            locator.GetCalibrationController().SetIsLoading(false);
            // The areas mapped while loading are announced now, as a finished capture announces
            // them. A room mapped without the hitting area waits, as it does in capture.
            if (isHittingAreaMapped)
                AnnounceHittingAreaCompleted();
        }

        /// <summary>
        /// Marks the slot whose text equals the selected serial as connected and clears the mark on
        /// the others. It stops at the first slot past the serial count.
        /// </summary>
        private void DisplaySelectedDevice()
        {
            List<string> deviceSerials = calibrationSystem.GetDeviceSerials();

            for (int i = 0; i < deviceSlots.Count; i++)
            {
                if (i < deviceSerials.Count)
                {
                    if (deviceSlots[i].GetTransform().GetComponent<DeviceButtonComponent>().GetDeviceSerialText()
                            .text == GetSelectedDevice())
                        deviceSlots[i].GetTransform().GetComponent<DeviceButtonComponent>()
                            .DisplayDeviceConnected(true);
                    else
                        deviceSlots[i].GetTransform().GetComponent<DeviceButtonComponent>()
                            .DisplayDeviceConnected(false);
                }
                else return;
            }
        }

        /// <summary>
        /// Moves the wand between pointA and pointB over 0.5 s, then holds it at pointB. Example:
        /// with timeElapsed at 0.25 s, the wand sits halfway between the two points.
        /// </summary>
        private void HandleWandPositionLerping()
        {
            var posA = Vector3.zero;
            var quatA = Quaternion.identity;

            if (timeElapsed < LerpDurationSec)
            {
                float percentage = timeElapsed / LerpDurationSec;
                posA = Vector3.Lerp(pointA, pointB, percentage);


                // A quaternion with w of 0, such as an all-zero one, is not lerped and gives
                // identity for this frame.
                if (quaternionA.w == 0 || quaternionB.w == 0)
                {
                    quatA = Quaternion.identity;
                }
                else
                {
                    quatA = Quaternion.Lerp(quaternionA, quaternionB, percentage);
                }


                // Advanced after sampling, so the first frame after a restart shows pointA
                // exactly.
                timeElapsed += Time.deltaTime;
            }
            else
            {
                posA = pointB;
                quatA = quaternionB;
            }


            // At startup pointA and pointB are both zero, so the wand is shown at (2, −2.5, −1) m
            // instead of the origin.
            if (posA == Vector3.zero)
            {
                posA = new Vector3(2f, -2.5f, -1.0f);
            }

            if (quatA.w == 0)
            {
                // Fallback orientation for a pose whose quaternion has w of 0.
                quatA = Quaternion.Euler(-90, 90, 0);
            }

            wandReference.transform.SetPositionAndRotation(posA, quatA);
        }

        /// <summary>
        /// Coroutine that fetches a URI and logs the reply, labelled with the text after the last
        /// '/'. For example, "a/b/c" is logged as "c".
        /// </summary>
        IEnumerator GetRequest(string uri)
        {
            using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
            {
                // Request and wait for the desired page.
                yield return webRequest.SendWebRequest();

                string[] pages = uri.Split('/');
                int page = pages.Length - 1;

                if (webRequest.isNetworkError)
                {
                    Debug.Log(pages[page] + ": Error: " + webRequest.error);
                }
                else
                {
                    Debug.Log(pages[page] + ":\nReceived: " + webRequest.downloadHandler.text);
                }
            }
        }

        #endregion
    }
