/*
 * Keeps the room configuration in static state, stored in meters, and converts form values in
 * inches or meters to and from it. Initialize must run before any other member, because it creates
 * the ScreenAPI and loads the roomConfig that the rest read and write. SetConfigValues parses the
 * form strings into the config for one device model, SaveConfigFile writes it out, and the Get
 * methods convert the stored meters back to the selected unit.
 */
using FSS;
using System;
using UnityEngine;

public static class RoomSetupProcessor
{
  public enum Units
  {
    Inches,
    Meters
  }

  private static ScreenAPI screenAPI = null;
  private static RoomConfig roomConfig = null;
  /// <summary>
  /// Starts as Inches, the enum's first value, until SetSelectedUnits is called.
  /// </summary>
  private static Units selectedUnit;

  private const double METERS_TO_FEET = 3.280841666667;
  private const double FEET_TO_METERS = 0.30479983540805794;

  /// <summary>
  /// INCHES_TO_METERS is the reciprocal of METERS_TO_INCHES, so a value converted in and back
  /// returns unchanged up to rounding.
  /// </summary>
  private const double METERS_TO_INCHES = 39.3701;
  private const double INCHES_TO_METERS = 0.025399986284007407;

  private const double FEET_TO_INCHES = 12;
  private const double INCHES_TO_FEET = 0.08333333333333333;
  
  public static RoomConfig GetRoomConfig => roomConfig;

  public static void Initialize()
  {
    LogProcessor.Log("RoomSetupProcessor", false);
  
    FSS.ScreenAPI.Initialize("YOUR_SCREEN_API_KEY");
    screenAPI = new FSS.ScreenAPI();
    roomConfig = screenAPI.GetRoomConfig();
  }

  public static void SaveConfigFile()
  {
    screenAPI.WriteSiteConfig(roomConfig);
  }

  public static void SetConfigValues(bool isUsingHittingMat, string screenWidth, string screenHeight, string zOffset, ScreenAPI.Model model = ScreenAPI.Model.GCH) 
  {
    DeviceRoomConfig deviceConfig = GetDeviceConfigFromModel(model);
    double conversion = 1;

    if(selectedUnit == Units.Inches)
      conversion = INCHES_TO_METERS;

    // Stores the absolute value in meters, rounded to 3 decimals with halves to even. For example,
    // 100 entered in inches gives 100 × 0.0253999863 = 2.5399986, stored as 2.54.
    roomConfig.ScreenHeight_m = Math.Round(Math.Abs(double.Parse(screenHeight) * conversion), 3, MidpointRounding.ToEven);
    roomConfig.ScreenWidth_m = Math.Round(Math.Abs(double.Parse(screenWidth) * conversion), 3, MidpointRounding.ToEven);

    SetYOffsetForHittingArea(isUsingHittingMat, deviceConfig);

    // The distance is stored negated on both hands' Z, so 3 entered in meters becomes -3 for left
    // and right alike.
    deviceConfig.RightHandRoomOffset_m.Z = Math.Round(-Math.Abs(double.Parse(zOffset) * conversion), 3, MidpointRounding.ToEven);
    deviceConfig.LeftHandRoomOffset_m.Z = Math.Round(-Math.Abs(double.Parse(zOffset) * conversion), 3, MidpointRounding.ToEven);

    // Must run after the hand offsets are set, because each tee offset is derived from them.
    UpdateNominalTeesForDevice(model, deviceConfig);
  }

  public static void SetSelectedUnits(Units units) => selectedUnit = units;
  public static Units GetSelectedUnit => selectedUnit;

  private static DeviceRoomConfig GetDeviceConfigFromModel(ScreenAPI.Model model)
  {
    switch (model)
    {
      case ScreenAPI.Model.GC2:
        return roomConfig.GC2Config;
      case ScreenAPI.Model.GCQ:
        return roomConfig.GCQConfig;
      case ScreenAPI.Model.GCH:
        return roomConfig.GCHConfig;
    }
    // Any model not listed falls back to GCHConfig.
    return roomConfig.GCHConfig;
  }

  private static void UpdateNominalTeesForDevice(ScreenAPI.Model model, DeviceRoomConfig config)
  {
    config.RightTeeOffset_m = config.RightHandRoomOffset_m + ScreenAPI.DefaultDeviceToTeeOffsetMeters(model, true);
    config.LeftTeeOffset_m = config.LeftHandRoomOffset_m + ScreenAPI.DefaultDeviceToTeeOffsetMeters(model, false);
  }

  private static void SetYOffsetForHittingArea(bool isUsingHittingMat, DeviceRoomConfig config) 
  {
    if (isUsingHittingMat)
    {
      config.RightHandRoomOffset_m.Y = 0.05079999938607216;
      config.LeftHandRoomOffset_m.Y = 0.05079999938607216;
    }
    else
    {
      config.RightHandRoomOffset_m.Y = 0;
      config.LeftHandRoomOffset_m.Y = 0;
    }
  }

  private static double GetConversion() 
  {
    double conversion = 1;

    if (selectedUnit == Units.Inches)
    {
      conversion = METERS_TO_INCHES;
    }

    return conversion;
}

  /// <summary>
  /// With inches selected, 2.54 m gives 2.54 × 39.3701 = 100.000054, which is rounded to 100.
  /// </summary>
  public static double GetScreenWidth() => Math.Round(roomConfig.ScreenWidth_m * GetConversion(), 3);
  public static double  GetScreenHeight() => Math.Round(roomConfig.ScreenHeight_m * GetConversion(), 3);
  /// <summary>
  /// Reads the distance only from GCHConfig's right-hand offset, element 2, whatever model was
  /// saved, and returns it as a positive number.
  /// </summary>
  public static double GetZDistance() => Math.Round(Math.Abs(roomConfig.GCHConfig.RightHandRoomOffset_m[2]) * GetConversion(), 3);
}
