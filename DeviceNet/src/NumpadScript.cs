/*
 * Drives an on-screen numpad that edits a numeric string for one of three input fields.
 * SetSelectedBox picks the target field and loads its text into the display. The digit, dot and
 * delete buttons then edit that display through InputValue and Del. SendValue copies the result
 * back into the field and collapses the numpad, and ShowHideNumpad swaps between the open and
 * closed panels, starting closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
public class NumpadScript : MonoBehaviour
{
    [SerializeField]
    private Button Button1;
    [SerializeField]
    private Button Button2;
    [SerializeField]
    private Button Button3;
    [SerializeField]
    private Button Button4;
    [SerializeField]
    private Button Button5;
    [SerializeField]
    private Button Button6;
    [SerializeField]
    private Button Button7;
    [SerializeField]
    private Button Button8;
    [SerializeField]
    private Button Button9;
    [SerializeField]
    private Button ButtonDel;
    [SerializeField]
    private Button ButtonDot;
    [SerializeField]
    private Button Button0;
    [SerializeField]
    private Button NumpadButton;
    [SerializeField]
    private Text ValueButtonText;
    [SerializeField]
    private TMP_InputField ScreenHeightInputField;
    [SerializeField]
    private TMP_InputField ScreenWidthInputField;
    [SerializeField]
    private TMP_InputField DistanceToScreenInputField;
    /// <summary>
    /// Assigned only by SetSelectedBox, so that must run before SendValue or the numpad has no
    /// field to write into.
    /// </summary>
    private TMP_InputField CurrentlySelectedInputField;
    [SerializeField]
    private GameObject OpenNumpad;
    [SerializeField]
    private GameObject ClosedNumpad;
    public void InputValue(string value)
    {
        // A display of "0" is replaced rather than appended to, so pressing 7 gives "7", not "07";
        // a dot pressed at that point is ignored.
        if (ValueButtonText.text == "0")
        {
            if (value == ".")
            {
                return;
            }
            ValueButtonText.text = value;
        }
        else
        {
            // Only one decimal point is allowed, so adding "." to "1.5" is rejected.
            if (ValueButtonText.text.Contains(".") && value == ".")
            {
                return;
            }
            ValueButtonText.text += value;
        }
    }
    public void Del()
    {
        // Deleting the last remaining character resets the display to "0" instead of leaving it
        // empty.
        if (ValueButtonText.text.Length <= 1)
        {
            ValueButtonText.text = "0";
        }
        else
        {
            ValueButtonText.text = ValueButtonText.text.Remove(ValueButtonText.text.Length - 1);
        }
    }
    public void SendValue()
    {
        CurrentlySelectedInputField.text = ValueButtonText.text;
        ShowHideNumpad(false);
    }
    public void ShowHideNumpad(bool isOpen)
    {
        OpenNumpad.SetActive(isOpen);
        ClosedNumpad.SetActive(!isOpen);
    }
    public void SetSelectedBox(int inputBoxIndex)
    {
        // Any index other than 1, 2 or 3 keeps the previously selected field.
        switch (inputBoxIndex)
        {
            case 1:
                CurrentlySelectedInputField = ScreenHeightInputField;
                break;
            case 2:
                CurrentlySelectedInputField = ScreenWidthInputField;
                break;
            case 3:
                CurrentlySelectedInputField = DistanceToScreenInputField;
                break;
        }
        ValueButtonText.text = CurrentlySelectedInputField.text;
    }
    void Start()
    {
        ShowHideNumpad(false);
    }
}
