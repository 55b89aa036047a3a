/*
 * Supplies the shared sample-counting logic for calibration zones that a downward probe ray
 * reports hits on. A subclass sets the Hawk and Falcon thresholds and calls HandleSubscriptions in
 * Awake. The pool calls InitializePooledObject to reset the count and pick a threshold by
 * IsFalcon, and the subclass forwards hits to HandleCalibrationSampleCollected. Each counted hit
 * raises the zone's alpha; reaching the threshold swaps in the complete material and calls
 * HandleCalibrationZoneCompleted. At most one hit counts per network wand sample message, and
 * while a message is displayed allowZoneCompletions stays false for subclasses to check.
 */
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
public abstract class CalibrationZoneComponent : MonoBehaviour, IPoolable
{
    private enum CurrentZone
    {
        MapHitting,
        MapRoom,
        MappingCompleted
    }

    /// <summary>
    /// Must be assigned in the inspector; RequireComponent guarantees that a MeshRenderer exists
    /// but does not fill this field.
    /// </summary>
    [SerializeField] protected MeshRenderer meshRenderer;

    [Header("Set Materials for user feedback")] [SerializeField]
    private Material materialZero;

    [SerializeField] protected Material materialInProgress;
    [SerializeField] protected Material materialComplete;
    protected int calibrationSampleCountThresholdHawk;
    protected int calibrationSampleCountThresholdFalcon;
    protected byte sampleAlphaIncrementValue;
    protected int calibrationSampleCount = 0;

    protected bool allowZoneCompletions = true;
    /// <summary>
    /// Each counted sample clears this flag and every wand sample message sets it again, so
    /// repeated ray hits between two messages count once; it starts true, so the first hit needs no
    /// message.
    /// </summary>
    protected bool isReadyForNewZoneCalibrationChecks = true;
    private Locator locator;
    protected bool hasThresholdBeenReached;
    protected int calibrationSampleCountThreshold;
    private MessageComponent messageComponent;

    private const int maxAlphaValue = 255;
    private const int minAlphaValue = 50;
    protected abstract void HandleCalibrationZoneCompleted();


    public bool IsFalcon { get; set; }
    public bool GetHasThresholdBeenReached => hasThresholdBeenReached;
    public int GetCalibrationSampleCount => calibrationSampleCount;

    public Transform GetTransform() => transform;

    protected void HandleSubscriptions()
    {
        // Needs an active Locator and MessageComponent in the scene; if either is absent, the
        // lines below throw NullReferenceException.
        locator = FindObjectOfType<Locator>();
        messageComponent = locator.GetMessageComponent();

        messageComponent.OnMessageDisplay += OnHandleMessageDisplay;
        messageComponent.OnMessageHide += OnHandleMessageHide;
        CalibrationMediator.OnNetworkWandPositionSampleMessage += OnHandleNewWandSampleReceived;
    }

    protected void HandleUnsubscriptions()
    {
        if (messageComponent != null)
        {
            messageComponent.OnMessageDisplay -= OnHandleMessageDisplay;
            messageComponent.OnMessageHide -= OnHandleMessageHide;
        }

        CalibrationMediator.OnNetworkWandPositionSampleMessage -= OnHandleNewWandSampleReceived;
    }

    private void OnHandleMessageDisplay()
    {
        allowZoneCompletions = false;
    }

    private void OnHandleMessageHide()
    {
        allowZoneCompletions = true;
    }

    private void OnHandleNewWandSampleReceived()
    {
        isReadyForNewZoneCalibrationChecks = true;
    }

    public void InitializePooledObject(bool isObjectActive)
    {
        calibrationSampleCount = 0;
        hasThresholdBeenReached = false;
        // Activation comes before threshold selection because a first activation runs the subclass
        // Awake synchronously, and Awake fills in the thresholds read below.
        gameObject.SetActive(isObjectActive);

        if (IsFalcon)
        {
            calibrationSampleCountThreshold = calibrationSampleCountThresholdFalcon;
        }
        else
        {
            calibrationSampleCountThreshold = calibrationSampleCountThresholdHawk;
        }

        // Integer division spreads 205 alpha steps over the threshold: Hawk's 5 gives 41 per
        // sample and Falcon's 20 gives 10; a zero threshold would throw DivideByZeroException.
        sampleAlphaIncrementValue = (byte)Mathf.FloorToInt((maxAlphaValue - minAlphaValue) / calibrationSampleCountThreshold); 
        
        meshRenderer.material = materialZero;
    }

    protected void HandleCalibrationSampleCollected()
    {
        if (calibrationSampleCount < calibrationSampleCountThreshold && isReadyForNewZoneCalibrationChecks)
        {
            isReadyForNewZoneCalibrationChecks = false;

            IncrementCalibrationZoneColor();
            if (calibrationSampleCount >= calibrationSampleCountThreshold)
            {
                hasThresholdBeenReached = true;
                meshRenderer.material = materialComplete;

                HandleCalibrationZoneCompleted();
            }
        }
    }


    private void IncrementCalibrationZoneColor()
    {
        if (calibrationSampleCount == 0)
        {
            meshRenderer.material = materialInProgress;
        }

        calibrationSampleCount++;
        // Reading material gives this renderer its own material instance, so the alpha change does
        // not touch other zones that share the asset.
        var newColor = (Color32)meshRenderer.material.color;
        // Byte addition wraps above 255, and the clamp raises any result under 50; starting from
        // an in-progress alpha of 0 with a step of 41, the values run 50, 91, 132, 173, 214.
        newColor.a += sampleAlphaIncrementValue;
        if (newColor.a < minAlphaValue)
        {
            newColor.a = minAlphaValue;
        }

        meshRenderer.material.color = newColor;
    }
}
