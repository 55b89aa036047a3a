/*
 * Finds and caches the scene's calibration facade, message, controller and room generator
 * components, so that other scripts can fetch them through one object.
 */
using CydeRel.Services;
using UnityEngine;

class Locator : MonoBehaviour
{
    private CalibrationFacade calibrationFacade;
    private MessageComponent messageComponent;
    private CalibrationController calibrationController;
    private RoomGeneratorComponent roomGeneratorComponent;

    public CalibrationFacade GetCalibrationFacade()
    {
        // Searches again whenever the cache is null. This covers calls made before Start, such as
        // from another component's Awake, and objects destroyed since they were cached; the getter
        // still returns null if no such object is active.
        if (calibrationFacade == null) calibrationFacade = FindObjectOfType<CalibrationFacade>();
        return calibrationFacade;
    }

    public MessageComponent GetMessageComponent()
    {
        if (messageComponent == null) messageComponent = FindObjectOfType<MessageComponent>();
        return messageComponent;
    }

    public CalibrationController GetCalibrationController()
    {
        if (calibrationController == null) calibrationController = FindObjectOfType<CalibrationController>();
        return calibrationController;
    }

    public RoomGeneratorComponent GetRoomGeneratorComponent()
    {
        if (roomGeneratorComponent == null) roomGeneratorComponent = FindObjectOfType<RoomGeneratorComponent>();
        return roomGeneratorComponent;
    }

    private void Start()
    {
        // Fills all four caches up front; a component not present at this moment is looked up
        // again by its getter later.
        calibrationFacade = FindObjectOfType<CalibrationFacade>();
        messageComponent = FindObjectOfType<MessageComponent>();
        calibrationController = FindObjectOfType<CalibrationController>();
        roomGeneratorComponent = FindObjectOfType<RoomGeneratorComponent>();
    }
}
