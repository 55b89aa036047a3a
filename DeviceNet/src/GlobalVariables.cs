/*
 * Holds debug and simulation switches in a ScriptableObject asset that GlobalVariablesManager
 * loads by the name GlobalVariables from a Resources folder.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "GlobalVariables", menuName = "ScriptableObjects/GlobalVariables", order = 1)]
public class GlobalVariables : ScriptableObject
{
    public bool _showLogs = false;
    public bool _noDeviceMode = false;
    public bool _simulateDeviceButtons = false;
    public int _numberButtonsToShow = 3;
}
