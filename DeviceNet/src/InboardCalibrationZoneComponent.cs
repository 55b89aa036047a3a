/*
 * Makes a calibration zone that needs 5 hits on Hawk or 20 on Falcon, and reports completion as a
 * finished hitting-area subzone through CalibrationMediator.
 */
using UnityEngine;

public class InboardCalibrationZoneComponent : CalibrationZoneComponent
{
    private void Awake()
    {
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
        // Hits are ignored once the zone is complete and while a message is on screen.
        if (!hasThresholdBeenReached && allowZoneCompletions)
        {
            HandleCalibrationSampleCollected();
        }
    }

    protected override void HandleCalibrationZoneCompleted()
    {
        CalibrationMediator.TriggerOnHittingAreaSubzoneCompleted();
    }
}
