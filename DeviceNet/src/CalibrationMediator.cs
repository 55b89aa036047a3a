/*
 * Acts as a static event hub for the calibration flow: each public static Action field is a
 * subscriber list, and each Trigger method invokes the matching field with the same arguments.
 * Publishers call a Trigger method; for example, the inboard zone reports a finished subzone this
 * way. Listeners add handlers with += and must remove them with -= when destroyed, because static
 * fields outlive scenes and objects; calibration zones, for example, wait here for the next wand
 * sample. Invocation is synchronous on the caller's thread, in subscription order.
 */
using System;
using CydeRel.Services;
using UnityEngine;

public class CalibrationMediator
{
    /// <summary>
    /// These are plain public fields rather than events, so any code can invoke them directly or
    /// overwrite them with =, and overwriting drops every existing subscriber.
    /// </summary>
    public static Action OnDeviceConnected;
    public static Action OnDeviceFailedConnected;
    public static Action OnNetworkWandPositionSampleMessage;
    public static Action<bool, bool> OnNetworkCalibrationPointSampleMessage;
    public static Action OnLoadWandSampleFile;
    public static Action OnReset;
    public static Action<int> OnMessage;
    public static Action OnDisplayDevices;
    public static Action<string> OnSetSelectedDevice;
    public static Action OnRoomSubzoneCompleted;
    public static Action OnHittingAreaSubzoneCompleted;
    public static Action OnCenterLineSet;
    public static Action OnGroundPlaneSet;
    public static Action OnHittingAreaCompleted;
    public static Action OnRoomAreaCompleted;
    public static Action OnHittingAndRoomAreaCompleted;
    public static Action<bool, CalibrationResult, double?, string, string> OnCalibrationCompleted;
    public static Action<string> OnDeviceDisconnected;
    public static Action OnResetZones;

    public static void TriggerOnNetworkWandSampleMessage()
    {
        // The ?. reads the field once, so the call does nothing when there are no subscribers, and
        // handlers added or removed while it runs don't change this invocation's list; if a
        // handler throws, later handlers are skipped and the exception reaches the trigger caller.
        OnNetworkWandPositionSampleMessage?.Invoke();
    }

    public static void TriggerOnNetworkCalibrationPointSampleMessage(bool isInbound, bool isOutbound)
    {
        OnNetworkCalibrationPointSampleMessage?.Invoke(isInbound, isOutbound);
    }

    public static void TriggerOnDeviceConnect()
    {
        OnDeviceConnected?.Invoke();
    }

    public static void TriggerOnFailedDeviceConnect()
    {
        OnDeviceFailedConnected?.Invoke();
    }

    public static void TriggerOnLoadWandSampleFile()
    {
        OnLoadWandSampleFile?.Invoke();
    }

    public static void TriggerOnReset()
    {
        OnReset?.Invoke();
    }

    public static void TriggerOnMessage(int messageID)
    {
        OnMessage?.Invoke(messageID);
    }

    public static void TriggerOnDisplayDevices()
    {
        OnDisplayDevices?.Invoke();
    }

    public static void TriggerOnSetSelectedDevice(string deviceSerial)
    {
        OnSetSelectedDevice?.Invoke(deviceSerial);
    }

    public static void TriggerOnRoomSubzoneCompleted()
    {
        OnRoomSubzoneCompleted?.Invoke();
    }

    public static void TriggerOnHittingAreaSubzoneCompleted()
    {
        OnHittingAreaSubzoneCompleted?.Invoke();
    }

    public static void TriggerOnCenterLineSet()
    {
        OnCenterLineSet?.Invoke();
    }

    public static void TriggerOnGroundPlaneSet()
    {
        OnGroundPlaneSet?.Invoke();
    }

    public static void TriggerOnHittingAreaCompleted()
    {
        OnHittingAreaCompleted?.Invoke();
    }

    public static void TriggerOnRoomAreaCompleted()
    {
        OnRoomAreaCompleted?.Invoke();
    }

    public static void TriggerOnHittingAndRoomAreaCompleted()
    {
        OnHittingAndRoomAreaCompleted?.Invoke();
    }

    /// <summary>
    /// Forwards all five arguments unchanged and in this order, so listeners must declare the same
    /// parameter order; deviceHeightMM may be null.
    /// </summary>
    public static void TriggerOnCalibrationCompleted(
        bool success, CalibrationResult calibrationResult, double? deviceHeightMM,
        string uploadServerSamplesFailureException, string sendCalibrationFileError
    )
    {
        OnCalibrationCompleted?.Invoke(
            success,
            calibrationResult,
            deviceHeightMM,
            uploadServerSamplesFailureException,
            sendCalibrationFileError);
    }

    public static void TriggerOnDeviceDisconnected(string deviceSerial)
    {
        OnDeviceDisconnected?.Invoke(deviceSerial);
    }

    public static void TriggerOnResetZones()
    {
        OnResetZones?.Invoke();
    }
}
