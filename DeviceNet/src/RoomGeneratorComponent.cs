/*
 * Links the room setup form to RoomSetupProcessor. Awake loads the room configuration, then one
 * second later fills the width, height and distance fields and the unit labels from it.
 * SetRoomConfigValues writes the fields back and saves the file. The hitting mat flag set by its
 * toggle is held here until the next save.
 */
using FSS;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RoomGeneratorComponent : MonoBehaviour
{
  [SerializeField] private Transform screen;
  [SerializeField] private Transform hittingArea;
  [SerializeField] private TMP_InputField[] inputFields;
  [SerializeField] private TextMeshProUGUI[] unitText;

  private bool isUsingHittingMat = false;

  private void Awake()
  {
    RoomSetupProcessor.Initialize();
     
    StartCoroutine(DelayedInitialize());
  }

  private IEnumerator DelayedInitialize()
  {
    // A realtime wait, so a Time.timeScale of zero does not hold it back.
    yield return new WaitForSecondsRealtime(1f);

    PopulateRoomConfigValues();
  }

  /// <summary>
  /// Field order is width, height, distance, the same order PopulateRoomConfigValues fills. Text
  /// that double.Parse cannot read throws FormatException before SaveConfigFile is reached.
  /// </summary>
  public void SetRoomConfigValues() 
  {
    RoomSetupProcessor.SetConfigValues(isUsingHittingMat,
                                       inputFields[0].text,
                                       inputFields[1].text,
                                       inputFields[2].text);

    RoomSetupProcessor.SaveConfigFile();
  }

  public void ToggleIsUsingHittingMat(bool value) 
  {
    isUsingHittingMat = value;
  }

  /// <summary>
  /// Finds the labels by object name rather than through unitText. The numbers already in the
  /// fields are not converted, so on save they are read in the newly chosen unit.
  /// </summary>
  public void ToggleIsUsingInches(bool IsUsingInches)
  {
    TextMeshProUGUI unitText1 = GameObject.Find("UnitText1").GetComponent<TextMeshProUGUI>();
    TextMeshProUGUI unitText2 = GameObject.Find("UnitText2").GetComponent<TextMeshProUGUI>();
    TextMeshProUGUI unitText3 = GameObject.Find("UnitText3").GetComponent<TextMeshProUGUI>();

    if (IsUsingInches)
    {
      unitText1.text = "in";
      unitText2.text = "in";
      unitText3.text = "in";
      RoomSetupProcessor.SetSelectedUnits(RoomSetupProcessor.Units.Inches);
     
    }
    else
    {
      unitText1.text = "m";
      unitText2.text = "m";
      unitText3.text = "m";
      RoomSetupProcessor.SetSelectedUnits(RoomSetupProcessor.Units.Meters);
    }
   
  }

  public void PopulateRoomConfigValues() 
  {
    var  roomConfig = RoomSetupProcessor.GetRoomConfig;
    LogProcessor.Log("RoomGeneratorComponent", $"RoomConfig = {roomConfig}", false);

    // Treats the mat as used only when element 1 of both GCHConfig hand offsets is nonzero; if
    // either is exactly 0, there is no mat.
    if (roomConfig.GCHConfig.LeftHandRoomOffset_m[1] == 0d || roomConfig.GCHConfig.RightHandRoomOffset_m[1] == 0d) 
      isUsingHittingMat = false;
    else
      isUsingHittingMat = true;

    inputFields[0].text = RoomSetupProcessor.GetScreenWidth().ToString();
    inputFields[1].text = RoomSetupProcessor.GetScreenHeight().ToString();  
    inputFields[2].text = RoomSetupProcessor.GetZDistance().ToString();

    if (RoomSetupProcessor.GetSelectedUnit == RoomSetupProcessor.Units.Inches)
    {
      unitText[0].text = "in";
      unitText[1].text = "in";
      unitText[2].text = "in";
    }
    else 
    {
      unitText[0].text = "m";
      unitText[1].text = "m";
      unitText[2].text = "m";
    }
  }
}
