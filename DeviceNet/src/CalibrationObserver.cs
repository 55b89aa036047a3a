/*
 * Routes calibration events raised on the static CalibrationMediator to the objects that do the
 * work. Zone, device, sample and calibration-file work goes to the facade, and panel navigation
 * and button state go to the controller. Awake resolves both from the Locator, and Unity runs
 * Awake before OnEnable, so the fields are set before any handler can be attached. Zone resets
 * always run ResetZones before InitializeZones, and wand sample loading runs as a coroutine owned
 * by this component.
 */
using CydeRel.Services;
using TMPro;
using UnityEngine;

/// <summary>
/// Turns mediator events into calls on the facade and the panel controller. It subscribes in
/// OnEnable and unsubscribes in OnDisable, so a disabled observer reacts to nothing, and every
/// added handler needs a matching removal.
/// </summary>
public class CalibrationObserver : MonoBehaviour
{
    /// <summary>
    /// Kept after Awake because OnHandleMessage asks it for the message component on each call
    /// instead of caching that component.
    /// </summary>
    private Locator locator;
    /// <summary>
    /// Receives model-side work such as zones, the selected device, incoming samples and loading or
    /// resetting the calibration.
    /// </summary>
    private CalibrationFacade calibrationFacade;
    /// <summary>
    /// Drives panel navigation, button visibility and the loading and connection flags of the
    /// calibration UI.
    /// </summary>
    private CalibrationController calibrationController;

    /// <summary>
    /// Written with the product type and device identifier on connect, and set to an empty string
    /// on a full reset; it must be assigned in the inspector for those two handlers to work.
    /// </summary>
    [Header("Set the 3D connected device text")] [SerializeField]
    private TextMeshPro
        connectedDevice3DText;

    /// <summary>
    /// Used only by the failure branch of calibration completion.
    /// </summary>
    [SerializeField] private UploadErrorComponent uploadErrorComponent;

    /// <summary>
    /// Expects a Locator in the scene; without one the lookups below throw and every handler later
    /// fails.
    /// </summary>
    private void Awake()
    {
        // FindObjectOfType returns one active Locator; if the scene holds several, which one is
        // found is not defined.
        locator = FindObjectOfType<Locator>();
        calibrationFacade = locator.GetCalibrationFacade();
        calibrationController = locator.GetCalibrationController();
    }

    /// <summary>
    /// The mediator events are static, so an added handler keeps a reference to this instance until
    /// it is removed, even after the object is destroyed.
    /// </summary>
    private void OnEnable()
    {
        CalibrationMediator.OnNetworkWandPositionSampleMessage += OnHandleNetworkWandSampleMessage;
        CalibrationMediator.OnNetworkCalibrationPointSampleMessage += OnHandleNetworkCalibrationPointSampleMessage;
        CalibrationMediator.OnDeviceConnected += OnHandleDeviceConnected;
        CalibrationMediator.OnDeviceFailedConnected += OnHandleDeviceFailedConnected;
        CalibrationMediator.OnLoadWandSampleFile += OnHandleLoadWandSampleFile;
        CalibrationMediator.OnReset += OnHandleReset;
        CalibrationMediator.OnMessage += OnHandleMessage;
        CalibrationMediator.OnDisplayDevices += OnHandleDisplayDevices;
        CalibrationMediator.OnSetSelectedDevice += OnHandleSetSelectedDevice;
        CalibrationMediator.OnHittingAreaSubzoneCompleted += OnHandleHittingAreaSubzoneCompleted;
        CalibrationMediator.OnRoomSubzoneCompleted += OnHandleRoomAreaSubzoneCompleted;
        CalibrationMediator.OnCenterLineSet += OnHandleCenterLineSet;
        CalibrationMediator.OnGroundPlaneSet += OnHandleGroundPlaneSet;
        CalibrationMediator.OnHittingAreaCompleted += OnHandleHittingAreaCompleted;
        CalibrationMediator.OnRoomAreaCompleted += OnRoomAreaCompleted;
        CalibrationMediator.OnHittingAndRoomAreaCompleted += OnHittingAndRoomAreaCompleted;
        CalibrationMediator.OnCalibrationCompleted += OnHandleCalibrationCompleted;
        CalibrationMediator.OnDeviceDisconnected += OnHandleDeviceDisconnected;
        CalibrationMediator.OnResetZones += OnHandleResetZones;
    }

    /// <summary>
    /// Removing a handler that was never added is a no-op for C# events, so extra disable calls do
    /// no harm.
    /// </summary>
    private void OnDisable()
    {
        CalibrationMediator.OnNetworkWandPositionSampleMessage -= OnHandleNetworkWandSampleMessage;
        CalibrationMediator.OnNetworkCalibrationPointSampleMessage -= OnHandleNetworkCalibrationPointSampleMessage;
        CalibrationMediator.OnDeviceConnected -= OnHandleDeviceConnected;
        CalibrationMediator.OnDeviceFailedConnected -= OnHandleDeviceFailedConnected;
        CalibrationMediator.OnLoadWandSampleFile -= OnHandleLoadWandSampleFile;
        CalibrationMediator.OnReset -= OnHandleReset;
        CalibrationMediator.OnMessage -= OnHandleMessage;
        CalibrationMediator.OnDisplayDevices -= OnHandleDisplayDevices;
        CalibrationMediator.OnSetSelectedDevice -= OnHandleSetSelectedDevice;
        CalibrationMediator.OnHittingAreaSubzoneCompleted -= OnHandleHittingAreaSubzoneCompleted;
        CalibrationMediator.OnRoomSubzoneCompleted -= OnHandleRoomAreaSubzoneCompleted;
        CalibrationMediator.OnCenterLineSet -= OnHandleCenterLineSet;
        CalibrationMediator.OnGroundPlaneSet -= OnHandleGroundPlaneSet;
        CalibrationMediator.OnHittingAreaCompleted -= OnHandleHittingAreaCompleted;
        // Two handlers break the OnHandle naming pattern, so the removals must name
        // OnRoomAreaCompleted and OnHittingAndRoomAreaCompleted exactly as the additions do.
        CalibrationMediator.OnRoomAreaCompleted -= OnRoomAreaCompleted;
        CalibrationMediator.OnHittingAndRoomAreaCompleted -= OnHittingAndRoomAreaCompleted;
        CalibrationMediator.OnCalibrationCompleted -= OnHandleCalibrationCompleted;
        CalibrationMediator.OnDeviceDisconnected -= OnHandleDeviceDisconnected;
        CalibrationMediator.OnResetZones -= OnHandleResetZones;
    }

    /// <summary>
    /// The two error strings are read only when success is false; the success path ignores them.
    /// </summary>
    private void OnHandleCalibrationCompleted(
        bool success, CalibrationResult calibrationResult, double? deviceHeightMM,
        string uploadServerSamplesFailureException, string sendCalibrationFileToDeviceError
    )
    {
        LogProcessor.Log(nameof(CalibrationObserver), $"success status = {success} ", overrideDebug: false);

        // On success the controller advances before the process is reset. On failure it steps back
        // a panel and shows the upload error details instead.
        if (success)
        {
            calibrationController.HandleNext();
            
            calibrationFacade.ResetCalibrationProcess();
        }
        else
        {
            calibrationController.HandlePrevious();
            
            uploadErrorComponent.DisplayCompleteCalibrationErrorMessage(
                calibrationResult,
                uploadServerSamplesFailureException, 
                sendCalibrationFileToDeviceError);
        }
    }

    private void OnHandleHittingAreaCompleted()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleHittingAreaCompleted", overrideDebug: false);
        // Both single-area handlers refresh the next-button display first and then move exactly
        // one panel forward.
        calibrationController.HandleButtonNextButtonDisplay();
        calibrationController.HandleNext();
    }

    private void OnRoomAreaCompleted()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnRoomCompleted", overrideDebug: false);
        calibrationController.HandleButtonNextButtonDisplay();
        calibrationController.HandleNext();
    }

    /// <summary>
    /// Unlike the single-area handlers, this one jumps straight to the impact screen instead of
    /// moving one panel forward.
    /// </summary>
    private void OnHittingAndRoomAreaCompleted()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHittingAndRoomCompleted", overrideDebug: false);
        // The next-button display is refreshed before the jump, as in the single-area handlers.
        calibrationController.HandleButtonNextButtonDisplay();
        calibrationController.RequestUpdateToCurrentPanelIndex(CalibrationController.CalibrationPanel.ImpactScreen);
    }

    private void OnHandleHittingAreaSubzoneCompleted()
    {
        // Subzone completion only updates the facade; panels change in the area-completed handlers
        // instead.
        calibrationFacade.HandleHittingAreaSubzoneCompleted();
    }

    private void OnHandleRoomAreaSubzoneCompleted()
    {
        calibrationFacade.HandleRoomSubzoneCompleted();
    }

    private void OnHandleCenterLineSet()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleCenterLineSet", overrideDebug: false);
        // The facade records the center line before its button is disabled and the next button is
        // refreshed, so the delayed advance starts only after that state is updated.
        calibrationFacade.HandleCenterLineSet();
        calibrationController.DisableSetCenterLineButton();
        calibrationController.HandleButtonNextButtonDisplay();
        // Advances to the next panel after a 2 second delay, so the operator sees the confirmation
        // first.
        calibrationController.InitiateNext(2f);
    }

    private void OnHandleGroundPlaneSet()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleGroundPlaneSet", overrideDebug: false);
        calibrationFacade.HandleGroundPlaneSet();
        calibrationController.DisableSetGroundPlaneButton();
        calibrationController.HandleButtonNextButtonDisplay();
        // Same sequence and same 2 second delay as the center line handler.
        calibrationController.InitiateNext(2f);
    }

    private void OnHandleSetSelectedDevice(string deviceSerial)
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleSetSelectedDevice", overrideDebug: false);
        // The serial is passed through unchanged, so the facade decides how an empty or unknown
        // serial is handled.
        calibrationFacade.SetSelectedDevice(deviceSerial);
    }

    private void OnHandleDisplayDevices()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleDisplayDevices", overrideDebug: false);
        calibrationFacade.DisplayDevices();
    }

    private void OnHandleMessage(int messageID)
    {
        // Only the numeric id is forwarded; the message component is resolved from the locator on
        // every call.
        locator.GetMessageComponent().MessageRecieved(messageID);
    }

    private void OnHandleReset()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleReset", overrideDebug: false);
        // Unlike OnHandleResetZones, this handler does not call InitializeZones, so the zones stay
        // cleared after a full reset.
        calibrationFacade.ResetZones();
        // A full reset also clears the connected device label; a zone reset keeps it.
        connectedDevice3DText.text = "";
    }

    private void OnHandleResetZones()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleResetZones", overrideDebug: false);
        // The zones are cleared and then initialised again, so calibration can continue with fresh
        // zones and the device label is left as it is.
        calibrationFacade.ResetZones();
        calibrationFacade.InitializeZones();
    }

    private void OnHandleLoadWandSampleFile()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleLoadWandSampleFile", overrideDebug: false);
        // The loading flag is raised before the zones are cleared and the load starts.
        calibrationController.SetIsLoading(true);
        calibrationFacade.ResetZones();
        calibrationFacade.InitializeZones();
        // Stops any earlier load coroutine first, so two loads never fill the freshly reset zones
        // at the same time.
        StopAllCoroutines();
        // The coroutine belongs to this observer, so deactivating its GameObject stops a load in
        // progress.
        StartCoroutine(calibrationFacade.LoadCalibrationPositions());
    }

    private void OnHandleDeviceConnected()
    {
        LogProcessor.Log(
            nameof(CalibrationObserver), $"OnHandleDeviceConnected: {calibrationFacade.GetSelectedDevice()}",
            overrideDebug: false);

        // The label shows the product type followed by the selected device identifier.
        connectedDevice3DText.text =
            $"{calibrationFacade.GetCalibrationSystem.GetSelectedDevice.ProductType} {calibrationFacade.GetSelectedDevice()}";

        // The stored calibration is loaded only after the label shows the connected device.
        calibrationFacade.LoadCalibration();
        
        // Called on both connect success and failure, so the controller leaves its waiting state
        // either way.
        calibrationController.TriggerConnectionBool();
    }

    private void OnHandleDeviceFailedConnected()
    {
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleDeviceFailedConnected", overrideDebug: false);
        
        // On failure only the connection flag is triggered; the label keeps whatever it showed
        // before.
        calibrationController.TriggerConnectionBool();
    }

    private void OnHandleNetworkWandSampleMessage()
    {
        // The event carries no data, so the facade reads the latest wand position itself.
        calibrationFacade.UpdateWandPosition();
    }
    
    private void OnHandleNetworkCalibrationPointSampleMessage(bool isInbound, bool isOutbound)
    {
        // Both direction flags are forwarded unchanged; the facade decides what either combination
        // means.
        calibrationFacade.GenerateCalibrationFromASample(isInbound, isOutbound);
    }

    private void OnHandleDeviceDisconnected(string deviceSerial)
    {
        // Only logs the event; the label, the panels and the facade are left untouched.
        LogProcessor.Log(nameof(CalibrationObserver), "OnHandleDeviceDisconnected", overrideDebug: false);
    }
}
