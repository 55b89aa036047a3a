/*
 * Drives a step-by-step calibration wizard by showing one FadePanelComponent screen at a time,
 * indexed by the CalibrationPanel enum, and getting each step ready through a CalibrationFacade
 * taken from the scene's Locator. Forward moves go through HandleNext or
 * RequestUpdateToCurrentPanelIndex into HandleCurrentPanelIndex, which redirects some steps before
 * swapping screens. Backward moves go through HandlePrevious. Both paths end in PreparePanel,
 * which switches wand, zone, button and background state for the new step. Whether an impact
 * screen is present, chosen once, selects between paired A and B canvases and guidance images.
 * Coroutines add a timed auto-advance and a bounded device-reconnect loop.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CalibrationController : MonoBehaviour
{
    /// <summary>
    /// The numeric value of each member doubles as an index into mainCalibrationAppScreens, so the
    /// enum order and the inspector array order must match. MainMenu is 0 and CalibrationComplete
    /// is 12. Adding, removing or reordering members shifts every screen lookup after that point.
    /// </summary>
    public enum CalibrationPanel
    {
        MainMenu,
        InitialInternetCheck,
        DeviceConnection,
        MapHittingArea,
        MapRoomArea,
        ImpactScreen,
        ChooseMeasurements,
        EnterRoomMeasurements,
        SetCenterLine,
        SetGroundPlane,
        FinalizeCalibration,
        FinishingCalibration,
        CalibrationComplete,
    }

    [Header("Assign these cameras")]
    [SerializeField] private Camera perspectiveCamera;
    [SerializeField] private Camera orthographicCamera;

    /// <summary>
    /// Screens indexed by (int)CalibrationPanel. HandleCurrentPanelIndex treats any index past the
    /// last element as the end of the flow.
    /// </summary>
    [Header("These are the main app screens")]
    [SerializeField] private FadePanelComponent[] mainCalibrationAppScreens;

    /// <summary>
    /// nextButton is shown and hidden per step by PreparePanel and HandleButtonNextButtonDisplay.
    /// exitButton appears only on MainMenu and FinalizeCalibration and is hidden on
    /// FinishingCalibration.
    /// </summary>
    [Header("Set these buttons")]
    [SerializeField] private FadePanelComponent nextButton;
    [SerializeField] private FadePanelComponent exitButton;

    /// <summary>
    /// DisableSetCenterLineButton deactivates both the A and B buttons.
    /// </summary>
    [Header("Set Center Line")]
    [SerializeField] private Button _setCenterLineAPlaneButton;
    [SerializeField] private Button _setCenterLineBPlaneButton;

    [Header("Set Center Line Text")]
    [SerializeField] private Text _setCenterTextDefault;

    [Header("Set Center Line Image")]
    [SerializeField] private GameObject _setCenterAImageDefault;
    [SerializeField] private GameObject _setCenterAImageRight;
    [SerializeField] private GameObject _setCenterAImageLeft;
    [SerializeField] private GameObject _setCenterAImageUp;
    [SerializeField] private GameObject _setCenterAImageDown;
    [SerializeField] private GameObject _setCenterBImageDefault;
    [SerializeField] private GameObject _setCenterBImageRight;
    [SerializeField] private GameObject _setCenterBImageLeft;
    [SerializeField] private GameObject _setCenterBImageUp;
    [SerializeField] private GameObject _setCenterBImageDown;

    [Header("Set Ground Plane")]
    [SerializeField] private Button _setGroundAPlaneButton;
    [SerializeField] private Button _setGroundBPlaneButton;
    
    [Header("Set Ground Plane Image")]
    [SerializeField] private GameObject _setGroundPlaneAImageDefault;
    [SerializeField] private GameObject _setGroundPlaneAImageRight;
    [SerializeField] private GameObject _setGroundPlaneAImageLeft;
    [SerializeField] private GameObject _setGroundPlaneAImageUp;
    [SerializeField] private GameObject _setGroundPlaneAImageDown;
    [SerializeField] private GameObject _setGroundPlaneBImageDefault;
    [SerializeField] private GameObject _setGroundPlaneBImageRight;
    [SerializeField] private GameObject _setGroundPlaneBImageLeft;
    [SerializeField] private GameObject _setGroundPlaneBImageUp;
    [SerializeField] private GameObject _setGroundPlaneBImageDown;

    [Header("Offline")]
    [SerializeField] private Button _continueOfflineButton;

    [Header("Calibration Height")]
    [SerializeField] private TextMeshProUGUI _calibrationHeightResult;
    [SerializeField] private FadePanelComponent _calibrationBoundariesWarning;

    /// <summary>
    /// Only one canvas of each A/B pair is active, chosen in ForkOnImpactScreenSelection.
    /// </summary>
    [Header("View Set Center Line Screens")]
    [SerializeField] private GameObject _setCenterLineACanvas;
    [SerializeField] private GameObject _setCenterLineBCanvas;

    [Header("View Set Ground Plane Screens")]
    [SerializeField] private GameObject _roomMeasurementACanvas;
    [SerializeField] private GameObject _roomMeasurementBCanvas;

    [Header("Set these panels")]
    [SerializeField] private FadePanelComponent toggleCameraViewPanel;
    [SerializeField] private FadePanelComponent backgroundPanel;
    [SerializeField] private FadePanelComponent loadingPanel;
    [SerializeField] private SpriteRenderer FalconImage;
    [SerializeField] private Image FalconImpactImage;
    [SerializeField] private SpriteRenderer FalconShadow;
    [SerializeField] private GameObject GCHawk;

    private Locator locator;

    /// <summary>
    /// Both indices start at MainMenu. The previous index is what HandleCurrentPanelIndex hides
    /// after showing the new screen, so it must be updated before currentPanelIndex changes.
    /// </summary>
    private CalibrationController.CalibrationPanel currentPanelIndex = CalibrationController.CalibrationPanel.MainMenu;
    private CalibrationController.CalibrationPanel previousCurrentPanelIndex = CalibrationController.CalibrationPanel.MainMenu;

    private CalibrationFacade calibrationFacade;

    /// <summary>
    /// Both device flags are written only by SetAsPotentialDevice and are read by ShowHideDevices.
    /// </summary>
    private bool _isFalconFirmwareUpdated = false;
    public bool IsFalconFirmwareUpdated => _isFalconFirmwareUpdated;

    private bool _isGCHawk = false;

    /// <summary>
    /// Set on every PreparePanel call and cleared by DelayedNextButton once its wait ends.
    /// </summary>
    private bool shouldCancelAutoComplete = false;
    private bool isLoading = false;
    /// <summary>
    /// True after the user says there is no impact screen. HandlePrevious clears it when stepping
    /// back from EnterRoomMeasurements.
    /// </summary>
    private bool shouldSkipImpactScreenSetup = false;
    /// <summary>
    /// Written asynchronously by PerformInitialInternetCheck. Until that await finishes it reads
    /// false, so the internet-check screen is not skipped.
    /// </summary>
    private bool isInitiallyOnline;
    /// <summary>
    /// Set by TriggerConnectionBool. Each reconnect attempt in AttemptDeviceReconnect waits on it.
    /// </summary>
    private bool waitingForConnectionTrigger;
    /// <summary>
    /// Chooses the A (true) or B (false) guidance images. It stays false until
    /// ForkOnImpactScreenSelection runs.
    /// </summary>
    private bool hasImpactScreen;
    private bool keepCheckingInternetConnection = true;

    /// <summary>
    /// Default wait in seconds for InitiateNext, and the pause between reconnect attempts.
    /// </summary>
    private const int DefaultNextDelaySec = 2;
    private const int AttemptDeviceReconnectDelaySec = 5;
    /// <summary>
    /// Written to the log once in Awake, ahead of the platform and version.
    /// </summary>
    private const string zenlanixLogoArt = "@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@,    @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@\r\n@@@@                    @@                     @@@                     @@                    @@                     @@@@((((((@@@/                     @@@.      @@@@@@@@@@      @,                     \r\n@@@      %%%%%%%%%%%%%%@@         @@@@@@@@@@   ,@%                     @@      %%%%%%%%%%%%%&@      @@@@@@@@@@      @@((&@@@@@@@        %%@@@@%%       .@@      @@@@@@@@@@      &@                     /\r\n@@@      @@@@@@@@@@@@@@@.      (@@@@@@@@  /@   @@      @@@@@@@@@(     @@      @@@@@@@@@@@@@@@@        ////@@@@@@@@@@@@       @@(     &@@@@@@@@@@@@@@@@@@@*                      @@@@@@@@      @@@@@@@@@@\r\n@@                   ,@@     #  @@   (@@@@@@   @&     /@@@@((         @@                   @@@                     @@@/     .@@      @@@@@@#           @@                      %@@@@@@@      @@@@@@@@@@@\r\n@@                   @@,  @@@@    @@@         @@      @             @@@      @@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@      @@@      @@(     %@@@@@@@@@@@      @@                       @@@@@@@@      @@@@@@@@@@@\r\n@      @@@@@@@@@@@@@@@@     &@@@@@@@@        *@@     /@@@@@@@@@      @@                   /@      @@@@@@@@@@&     ,@@#      @@          &&&          @@@      @@@@@@@@@@      &@@@@@@@      @@@@@@@@@@@@\r\n@      @@@@@@@@@@@@@@@@                     @@@      @@@@@@@@@*     @@                    @@                     @@@@      @@@(                     @@@       @@@@@@@@@@      @@@@@@@@      @@@@@@@@@@@@\r\n@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@\r\n@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@\r\n@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@%##@@@@@@@###@@@@@@@###@@@@@@@####@@@@@@####@@@@@@@##@@@@@@@@@@@@@@\r\n@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@(@@(@@@@@@(%%@@@@@@@&@@(@@@@@@%@%%(@@@@@@@(@@@@@@@@@@@(@@@@@@@@@@@@@";

    private void Awake()
    {
        Debug.Log($"{zenlanixLogoArt} \r\nOverhead Calibration Tool: {Application.platform} {Application.version}");
        // The Locator must already be in the scene. The facade is cached here so that Start and
        // every later handler can use it.
        locator = FindObjectOfType<Locator>();
        calibrationFacade = locator.GetCalibrationFacade();
        _calibrationBoundariesWarning.InstantHide();

        // The event is reached through the type name, so it is static. It is removed in OnDestroy
        // so that a destroyed controller is not advanced by a later connection.
        CalibrationMediator.OnDeviceConnected += HandleNext;

        _continueOfflineButton.onClick.AddListener(HandleClickOffline);
    }

    private void Start()
    {
        // Runs in Start so that the facade fetched in Awake exists. The check is not awaited here,
        // so a quick tap of Next can reach the internet-check step before the result is known.
        PerformInitialInternetCheck();
    }


    private void OnDestroy()
    {
        CalibrationMediator.OnDeviceConnected -= HandleNext;
        _continueOfflineButton.onClick.RemoveListener(HandleClickOffline);
    }

    public void SetAsPotentialDevice(bool isGCHawk, bool isFalconFirmwareUpdated)
    {
        _isGCHawk = isGCHawk;
        _isFalconFirmwareUpdated = isFalconFirmwareUpdated;
    }


    public void ShowHideDevices(bool isRoomOrHitZoneCalScreen)
    {
        GCHawk.SetActive(_isGCHawk);
        // The sprite shows only for a non-GCHawk device on a mapping screen. The impact image and
        // shadow depend only on the device type, and the GCHawk object is the reverse case.
        FalconImage.enabled = !_isGCHawk & isRoomOrHitZoneCalScreen;
        FalconImpactImage.enabled = !_isGCHawk;
        FalconShadow.enabled = !_isGCHawk;
    }

    /// <summary>
    /// Showing the loading panel also makes InitiateNext ignore auto-advance requests until this is
    /// called with false.
    /// </summary>
    public void SetIsLoading(bool value)
    {
        isLoading = value;
        if (isLoading)
            loadingPanel.InstantShow();
        else
            loadingPanel.InstantHide();
    }

    public bool GetIsLoading => isLoading;

    /// <summary>
    /// Exactly one camera stays enabled. True selects the perspective camera and false the
    /// orthographic one.
    /// </summary>
    public void ToggleCamera(bool isPerspectiveToggleButton)
    {
        perspectiveCamera.enabled = isPerspectiveToggleButton;
        orthographicCamera.enabled = !isPerspectiveToggleButton;
    }

    public void DisplayHeightWarningPopup()
    {
        _calibrationBoundariesWarning.InstantShow();
    }

    public void HandleSaveCalibration()
    {
        calibrationFacade.SaveCalibration();
    }

    public void HandleQuitGame()
    {
        Application.Quit();
    }

    /// <summary>
    /// Returns to MainMenu from any step without going through HandleCurrentPanelIndex, so
    /// previousCurrentPanelIndex is left as it was. The facade's display devices are reset after
    /// the menu is prepared.
    /// </summary>
    public void HandleSetupNextDevice()
    {
        mainCalibrationAppScreens[(int)currentPanelIndex].SetVisibility(false);

        currentPanelIndex = CalibrationPanel.MainMenu;

        mainCalibrationAppScreens[(int)currentPanelIndex].SetVisibility(true, true);
        PreparePanel(currentPanelIndex);
        calibrationFacade.ResetDisplayDevices();
    }

    public void HandleConnectToDevice()
    {
        calibrationFacade.ConnectToDevice();
    }

    public void HandleReconnectToDevice(string deviceSerial)
    {
        StartCoroutine(AttemptDeviceReconnect(deviceSerial));
    }


    /// <summary>
    /// Records the impact-screen choice and then advances. From ImpactScreen, HandleNext lands on
    /// ChooseMeasurements, which HandleCurrentPanelIndex redirects to SetCenterLine. The A canvases
    /// are used when there is an impact screen and the B canvases otherwise.
    /// </summary>
    public void ForkOnImpactScreenSelection(bool hasImpactScreen)
    {
        _setCenterLineACanvas.SetActive(hasImpactScreen);
        _setCenterLineBCanvas.SetActive(!hasImpactScreen);

        _roomMeasurementACanvas.SetActive(hasImpactScreen);
        _roomMeasurementBCanvas.SetActive(!hasImpactScreen);

        shouldSkipImpactScreenSetup = !hasImpactScreen;
        this.hasImpactScreen = hasImpactScreen;

        HandleNext();
    }

    /// <summary>
    /// Steps to the next enum value, for example MapRoomArea (4) to ImpactScreen (5).
    /// HandleCurrentPanelIndex may then redirect it.
    /// </summary>
    public void HandleNext()
    {
        previousCurrentPanelIndex = currentPanelIndex;
        currentPanelIndex = currentPanelIndex + 1;

        HandleCurrentPanelIndex();
    }

    /// <summary>
    /// Hides all ten center-line images first so that a previous hint never stays visible. Any
    /// message type other than the four move-wand errors shows the default image.
    /// </summary>
    public void UpdateSetCenterLineImage (MessageComponent.MessageTypes messageType)
    {
        _setCenterAImageDefault.SetActive(false);
        _setCenterAImageLeft.SetActive(false);
        _setCenterAImageRight.SetActive(false);
        _setCenterAImageUp.SetActive(false);
        _setCenterAImageDown.SetActive(false);
        
        _setCenterBImageDefault.SetActive(false);
        _setCenterBImageLeft.SetActive(false);
        _setCenterBImageRight.SetActive(false);
        _setCenterBImageUp.SetActive(false);
        _setCenterBImageDown.SetActive(false);
        
        switch (messageType)
        {
            case MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandLeft:
                if (hasImpactScreen)
                {
                    _setCenterAImageLeft.SetActive(true);
                }
                else
                {
                    _setCenterBImageLeft.SetActive(true);
                }
                break;
            
            case MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandRight:
                if (hasImpactScreen)
                {
                    _setCenterAImageRight.SetActive(true);
                }
                else
                {
                    _setCenterBImageRight.SetActive(true);
                }                
                break;
            
            case MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandUp:
                if (hasImpactScreen)
                {
                    _setCenterAImageUp.SetActive(true);
                }
                else
                {
                    _setCenterBImageUp.SetActive(true);
                }                
                break;
            
            case MessageComponent.MessageTypes.ErrorSetCenterLineMoveWandDown:
                if (hasImpactScreen)
                {
                    _setCenterAImageDown.SetActive(true);
                }
                else
                {
                    _setCenterBImageDown.SetActive(true);
                }                
                break;
            
            default:
                if (hasImpactScreen)
                {
                    _setCenterAImageDefault.SetActive(true);
                }
                else
                {
                    _setCenterBImageDefault.SetActive(true);
                }                 
                break;
        }
    }
    /// <summary>
    /// Same scheme as UpdateSetCenterLineImage, keyed on the ground-plane move-wand errors.
    /// </summary>
    public void UpdateSetGroundPlaneImage (MessageComponent.MessageTypes messageType)
    {
        _setGroundPlaneAImageDefault.SetActive(false);
        _setGroundPlaneAImageLeft.SetActive(false);
        _setGroundPlaneAImageRight.SetActive(false);
        _setGroundPlaneAImageUp.SetActive(false);
        _setGroundPlaneAImageDown.SetActive(false);
        
        _setGroundPlaneBImageDefault.SetActive(false);
        _setGroundPlaneBImageLeft.SetActive(false);
        _setGroundPlaneBImageRight.SetActive(false);
        _setGroundPlaneBImageUp.SetActive(false);
        _setGroundPlaneBImageDown.SetActive(false);
        
        switch (messageType)
        {
            case MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandLeft:
                if (hasImpactScreen)
                {
                    _setGroundPlaneAImageLeft.SetActive(true);
                }
                else
                {
                    _setGroundPlaneBImageLeft.SetActive(true);
                }                
                break;
            
            case MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandRight:
                if (hasImpactScreen)
                {
                    _setGroundPlaneAImageRight.SetActive(true);
                }
                else
                {
                    _setGroundPlaneBImageRight.SetActive(true);
                }                
                break;
            
            case MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandUp:
                if (hasImpactScreen)
                {
                    _setGroundPlaneAImageUp.SetActive(true);
                }
                else
                {
                    _setGroundPlaneBImageUp.SetActive(true);
                }                
                break;
            
            case MessageComponent.MessageTypes.ErrorSetGroundPlaneMoveWandDown:
                if (hasImpactScreen)
                {
                    _setGroundPlaneAImageDown.SetActive(true);
                }
                else
                {
                    _setGroundPlaneBImageDown.SetActive(true);
                }
                break;
            
            default:
                if (hasImpactScreen)
                {
                    _setGroundPlaneAImageDefault.SetActive(true);
                }
                else
                {
                    _setGroundPlaneBImageDefault.SetActive(true);
                }                
                break;
        }
    }

    /// <summary>
    /// Jumps to any step, but still goes through the redirects in HandleCurrentPanelIndex. A
    /// request for EnterRoomMeasurements, for example, ends on SetCenterLine.
    /// </summary>
    public void RequestUpdateToCurrentPanelIndex(CalibrationController.CalibrationPanel desiredPanel)
    {
        previousCurrentPanelIndex = currentPanelIndex;
        currentPanelIndex = desiredPanel;
        HandleCurrentPanelIndex();
    }

    private async void PerformInitialInternetCheck()
    {
        isInitiallyOnline = await calibrationFacade.PerformInitialInternetCheck();
    }

    /// <summary>
    /// Applies redirects to the step just chosen, then shows it, hides the previous screen and
    /// prepares the new step.
    /// </summary>
    private void HandleCurrentPanelIndex()
    {
        switch (currentPanelIndex)
        {
            case CalibrationPanel.InitialInternetCheck:
                // When online, Next from MainMenu (0) gives InitialInternetCheck (1) and is moved
                // on to DeviceConnection (2). Offline, the check screen is shown, and its
                // continue-offline button advances to DeviceConnection.
                if (isInitiallyOnline)
                {
                    currentPanelIndex = CalibrationPanel.DeviceConnection;
                }
                break;

            // Forward moves never stop on either measurement step. EnterRoomMeasurements is
            // reached only with Back from SetCenterLine, and Next from it gives SetCenterLine (8)
            // directly.
            case CalibrationPanel.ChooseMeasurements:
            case CalibrationPanel.EnterRoomMeasurements:
                currentPanelIndex = CalibrationPanel.SetCenterLine;
                break;
        }

        // Leaving ImpactScreen with no impact screen always lands on SetCenterLine.
        if (shouldSkipImpactScreenSetup && previousCurrentPanelIndex == CalibrationPanel.ImpactScreen)
        {
            currentPanelIndex = CalibrationPanel.SetCenterLine;
        }

        // if panels are complete, loop out
        if ((int)currentPanelIndex > mainCalibrationAppScreens.Length - 1)
        {
            return;
        }

        if (currentPanelIndex == CalibrationPanel.MapHittingArea || currentPanelIndex == CalibrationPanel.MapRoomArea)
        {
            ShowHideDevices(true);
        }
        else
        {
            ShowHideDevices(false);
        }

        mainCalibrationAppScreens[(int)currentPanelIndex].SetVisibility(true, true);
        mainCalibrationAppScreens[(int)previousCurrentPanelIndex].SetVisibility(false);
        PreparePanel(currentPanelIndex);
    }

    public void HandlePrevious()
    {
        // Enum arithmetic, so Back from MainMenu gives -1, which is handled below.
        var desiredPanelIndex = currentPanelIndex - 1;

        // ChooseMeasurements is never shown going forward, so stepping back from
        // EnterRoomMeasurements lands on ImpactScreen instead. Back from SetCenterLine shows
        // EnterRoomMeasurements, the only way to that step.
        if (desiredPanelIndex == CalibrationPanel.ChooseMeasurements)
            desiredPanelIndex = CalibrationPanel.ImpactScreen;

        // Back from EnterRoomMeasurements already gives ImpactScreen through the rule above. This
        // branch also clears the skip flag so that the next forward pass from ImpactScreen is not
        // forced.
        if (shouldSkipImpactScreenSetup &&
            currentPanelIndex == CalibrationPanel.EnterRoomMeasurements)
        {
            // Reset so that we don't constantly skip it!
            shouldSkipImpactScreenSetup = false;
            desiredPanelIndex = CalibrationPanel.ImpactScreen;
        }

        // From MainMenu the target becomes MainMenu (0). Setting currentPanelIndex to
        // DeviceConnection makes the hide call below act on that screen instead of on MainMenu, so
        // MainMenu stays visible.
        if ((int)desiredPanelIndex < 0)
        {
            desiredPanelIndex = 0;
            currentPanelIndex = CalibrationPanel.DeviceConnection;
        }

        // Back from MapHittingArea (3) always gives DeviceConnection (2), skipping the
        // internet-check step.
        if (currentPanelIndex == CalibrationPanel.MapHittingArea)
        {
            desiredPanelIndex = CalibrationPanel.DeviceConnection;
        }

        // Unlike HandleCurrentPanelIndex, this never updates previousCurrentPanelIndex.
        mainCalibrationAppScreens[(int)desiredPanelIndex].SetVisibility(true, true);
        mainCalibrationAppScreens[(int)currentPanelIndex].SetVisibility(false);
        currentPanelIndex = desiredPanelIndex;

        PreparePanel(currentPanelIndex);
    }

    /// <summary>
    /// Only DeviceConnection is gated. Next shows once the facade reports a selected device and
    /// hides over 0.1 seconds while the selection is empty. PreparePanel calls this last, so it can
    /// override the show that PreparePanel's DeviceConnection case performs.
    /// </summary>
    public void HandleButtonNextButtonDisplay()
    {
        switch (currentPanelIndex)
        {
            case CalibrationController.CalibrationPanel.DeviceConnection:

                if (calibrationFacade.GetSelectedDevice() != string.Empty)
                {
                    nextButton.SetVisibility(true, true);
                }
                else
                {
                    nextButton.SetVisibility(false, false, 0.1f);
                }

                break;
        }
    }

    public void DisableSetCenterLineButton()
    {
        _setCenterLineAPlaneButton.gameObject.SetActive(false);
        _setCenterLineBPlaneButton.gameObject.SetActive(false);
    }

    public void DisableSetGroundPlaneButton()
    {
        _setGroundAPlaneButton.gameObject.SetActive(false);
        _setGroundBPlaneButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Ignored while loading. The loading state is checked only when the request is made, not when
    /// the delay ends.
    /// </summary>
    public void InitiateNext(float delay = DefaultNextDelaySec)
    {
        if (isLoading) return;

        StartCoroutine(DelayedNextButton(delay));
    }

    /// <summary>
    /// Configures the facade and UI for the step being entered. It runs on every forward move,
    /// backward move and return to the main menu.
    /// </summary>
    private void PreparePanel(CalibrationController.CalibrationPanel activePanel)
    {
        shouldCancelAutoComplete = true;
        switch (activePanel)
        {
            case CalibrationController.CalibrationPanel.MainMenu:
                exitButton.SetVisibility(true, true);
                nextButton.SetVisibility(false);
                break;

            case CalibrationController.CalibrationPanel.DeviceConnection:
                // With no device selected the device list is refreshed. Otherwise the running
                // calibration is stopped so that the device can be changed or kept.
                if (calibrationFacade.GetSelectedDevice() == string.Empty)
                    calibrationFacade.Refresh();
                else
                    calibrationFacade.StopCalibration();

                nextButton.SetVisibility(true, true);
                calibrationFacade.SetRoomZoneAreaVisibilty(false);
                calibrationFacade.SetHittingAreaZoneVisibilty(false);
                backgroundPanel.InstantShow();
                break;
            
            case CalibrationController.CalibrationPanel.InitialInternetCheck:
                nextButton.SetVisibility(false);
                backgroundPanel.InstantShow();
                break;

            case CalibrationController.CalibrationPanel.MapHittingArea:
                nextButton.SetVisibility(false);
                calibrationFacade.ActivateWand(true);

                // Mapping restarts unless both the room and the hitting area are already mapped.
                // This keeps earlier zones when the user returns here with Back, and next goes on.
                if (!calibrationFacade.GetIsRoomMapped || !calibrationFacade.GetIsHittingAreaMapped)
                {
                    calibrationFacade.StartCalibration();
                }
                else
                {
                    // When coming from a back button after mapping is already complete, there is no need to recalculate the zones, but we
                    // do need to refresh the device info on the console
                    calibrationFacade.SetDeviceInfo();
                    nextButton.SetVisibility(true, true);
                }

                calibrationFacade.SetRoomZoneAreaVisibilty(false);
                calibrationFacade.SetHittingAreaZoneVisibilty(true);

                backgroundPanel.SetVisibility(false);

                break;

            case CalibrationController.CalibrationPanel.MapRoomArea:
                // With both areas mapped, as on Back from ImpactScreen, next goes on.
                if (calibrationFacade.GetIsRoomMapped && calibrationFacade.GetIsHittingAreaMapped)
                    nextButton.SetVisibility(true, true);
                calibrationFacade.ActivateWand(true);
                calibrationFacade.SetRoomZoneAreaVisibilty(true);
                calibrationFacade.SetHittingAreaZoneVisibilty(false);
                backgroundPanel.SetVisibility(false);
                break;

            case CalibrationController.CalibrationPanel.ImpactScreen:
                // Leaving mapping stops calibration, resets the wand and saves, so the mapped
                // zones are kept before the impact-screen choice.
                calibrationFacade.ActivateWand(false);
                nextButton.SetVisibility(false);
                calibrationFacade.StopCalibration();
                calibrationFacade.ResetWand();
                calibrationFacade.SaveCalibration();
                backgroundPanel.InstantShow();
                calibrationFacade.SetRoomZoneAreaVisibilty(false);
                calibrationFacade.SetHittingAreaZoneVisibilty(false);
                break;

            case CalibrationController.CalibrationPanel.ChooseMeasurements:
                nextButton.SetVisibility(true, true);
                break;

            case CalibrationController.CalibrationPanel.EnterRoomMeasurements:
                // Fills the room-measurement fields. SetCenterLine applies them with
                // SetRoomConfigValues when it is entered.
                locator.GetRoomGeneratorComponent().PopulateRoomConfigValues();
                nextButton.SetVisibility(true, true);
                break;

            case CalibrationController.CalibrationPanel.SetCenterLine:
                calibrationFacade.ResetWand();
                locator.GetRoomGeneratorComponent().SetRoomConfigValues();
                calibrationFacade.SetRoomZoneAreaVisibilty(false);
                calibrationFacade.SetHittingAreaZoneVisibilty(false);
                backgroundPanel.InstantShow();
                break;

            case CalibrationController.CalibrationPanel.SetGroundPlane:
                // Turning each button off and on again undoes DisableSetGroundPlaneButton, so both
                // buttons are active again whenever this step is entered.
                _setGroundAPlaneButton.gameObject.SetActive(false);
                _setGroundAPlaneButton.gameObject.SetActive(true);

                _setGroundBPlaneButton.gameObject.SetActive(false);
                _setGroundBPlaneButton.gameObject.SetActive(true);

                break;

            case CalibrationController.CalibrationPanel.FinalizeCalibration:
                // This is the second save, after the one on entering ImpactScreen. It covers the
                // center-line and ground-plane steps done since then.
                calibrationFacade.SaveCalibration();
                exitButton.SetVisibility(true, true);
                nextButton.SetVisibility(false);
                break;

            case CalibrationController.CalibrationPanel.FinishingCalibration:
                exitButton.SetVisibility(false);
                break;

            case CalibrationController.CalibrationPanel.CalibrationComplete:
                break;

            // Every enum member has a case, so only values outside the enum reach this branch.
            default:
                Debug.LogError($"Unhandled panel: {currentPanelIndex}");
                break;
        }

        LogProcessor.Log(nameof(CalibrationController), $"Preparing Panel... {activePanel} => {activePanel.ToString()}");
        HandleButtonNextButtonDisplay();
    }

    /// <summary>
    /// Real-time wait, so a Time.timeScale of zero does not stall the auto-advance. HandleNext runs
    /// once the wait ends.
    /// </summary>
    private IEnumerator DelayedNextButton(float delay)
    {
        yield return new WaitForSecondsRealtime(delay);

        if (shouldCancelAutoComplete)
        {
            shouldCancelAutoComplete = false;
        }

        HandleNext();
    }

    /// <summary>
    /// Tries up to five times. Each attempt selects the device, waits for TriggerConnectionBool and
    /// stops as soon as the facade reports a selected device. Otherwise it pauses 5 seconds, clears
    /// the trigger and retries. After five failures the could-not-reconnect message is queued to
    /// run on the main thread.
    /// </summary>
    private IEnumerator AttemptDeviceReconnect(string deviceSerial)
    {
        LogProcessor.Log(nameof(CalibrationController), $"Attempt Device Reconnect = {deviceSerial}");

        int attempts = 0;
        int maxAttempts = 5;

        while (attempts < maxAttempts)
        {
            calibrationFacade.SetSelectedDevice(deviceSerial);

            // Suspends the attempt until TriggerConnectionBool sets the flag.
            yield return new WaitUntil(() => waitingForConnectionTrigger);

            if (calibrationFacade.GetSelectedDevice() != string.Empty)
                yield break;
            yield return new WaitForSeconds(AttemptDeviceReconnectDelaySec);
            waitingForConnectionTrigger = false;
            attempts++;
        }
        UnityMainThreadDispatcher.Instance().Enqueue(() => CalibrationMediator.TriggerOnMessage((int)MessageComponent.MessageTypes.CouldNotReconnectDevice));
        yield return 1;
    }

    /// <summary>
    /// Resumes the pending WaitUntil in AttemptDeviceReconnect.
    /// </summary>
    public void TriggerConnectionBool()
    {
        waitingForConnectionTrigger = true;
    }

    public void SetCalibrationHeightResult(string text)
    {
        _calibrationHeightResult.text = text;
    }

    /// <summary>
    /// Continuing offline from the internet-check step advances to DeviceConnection in the same way
    /// as Next.
    /// </summary>
    private void HandleClickOffline()
    {
        HandleNext();
    }
}
