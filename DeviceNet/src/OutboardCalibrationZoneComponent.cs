public class OutboardCalibrationZoneComponent : CalibrationZoneComponent
{
    private void Awake()
    {
        // Sets the per-device sample counts needed before this zone counts as complete.
        calibrationSampleCountThresholdHawk = 5;
        calibrationSampleCountThresholdFalcon = 20;
        HandleSubscriptions();
    }

    private void OnDestroy()
    {
        HandleUnsubscriptions();
    }

    public void HandleRayIntersection()
    {
        // Ignores hits once the threshold is reached or while completions are disabled.
        if (!hasThresholdBeenReached && allowZoneCompletions)
        {
            // Only 1 zone that needs to be captured in for Outboard, this function is called when the collision detected
            HandleCalibrationSampleCollected();
        }
    }

    // Will be called once for Outboard, when the data has been captured
    protected override void HandleCalibrationZoneCompleted()
    { 
        // Outboard has a single zone, so finishing it reports the room subzone as complete.
        CalibrationMediator.TriggerOnRoomSubzoneCompleted();
    }
}
