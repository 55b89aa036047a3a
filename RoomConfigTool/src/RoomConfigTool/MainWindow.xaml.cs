/*
 * Lets the user view and edit the room configuration from FSS.ScreenAPI: screen size, and for each
 * launch-monitor model the device's room offset and azimuth, shown in meters, inches or feet. The
 * configuration is loaded once and shown for GC2 in meters; the config object keeps meters while
 * the boxes show the chosen unit. Screen size reaches the config on every valid width or height
 * edit, offsets only when the device selection changes or Save is clicked, and Save writes the
 * whole config through WriteSiteConfig. WindowLoaded stays false during construction, so handlers
 * fired by the initial setup do nothing and EditsMade stays false.
 */
using FSS;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static FSS.ScreenAPI;

namespace RoomConfigTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Conversion factors between meters, feet and inches; each pair of opposites multiplies to
        /// about 1, e.g. 3.280841666667 × 0.30479983540805794 ≈ 1.
        /// </summary>
        private const double METERS_TO_FEET = 3.280841666667;
        private const double FEET_TO_METERS = 0.30479983540805794;
        private const double METERS_TO_INCHES = 39.3701;
        private const double INCHES_TO_METERS = 0.025399986284007407;
        private const double FEET_TO_INCHES = 12;
        private const double INCHES_TO_FEET = 0.08333333333333333;

        private const string SavedString ="All changes saved";
        private const string ChangesString = "There are unsaved changes";

        /// <summary>
        /// Set at the end of the constructor; every handler returns early while it is false.
        /// </summary>
        private bool WindowLoaded = false;
        /// <summary>
        /// True after a valid edit that has not been saved; drives the status text, the Save button
        /// and the prompt on close.
        /// </summary>
        private bool EditsMade = false;

        private FSS.ScreenAPI ScreenAPI = null;
        /// <summary>
        /// The single object every edit goes into; device offsets live in its per-model
        /// sub-configs.
        /// </summary>
        private FSS.RoomConfig Config = null;

        public MainWindow()
        {
            InitializeComponent();

            try
            {
                this.Title += " - v" + typeof(FSS.ScreenAPI).Assembly.GetName().Version.ToString();
                // These strings also serve as image resource keys; "GC2T" and "Kiosk" map to the
                // GC2 data.
                DeviceList.Items.Add("GC2");
                DeviceList.Items.Add("GC2T");
                DeviceList.Items.Add("GCQuad");
                DeviceList.Items.Add("GC3 / Launch Pro");
                DeviceList.Items.Add("GCHawk");
                DeviceList.Items.Add("Kiosk");
                // Setting SelectedIndex raises the selection handlers, which return early because
                // WindowLoaded is still false.
                DeviceList.SelectedIndex = 0;

                UnitList.Items.Add("Meters");
                UnitList.Items.Add("Inches");
                UnitList.Items.Add("Feet");
                UnitList.SelectedIndex = 0;
            }
            catch (Exception e)
            {
                MessageBox.Show("Failed to load Room Config Tool!\n" + e.Message);
            }

            // The GC2 image is set here because the device handler skipped it during setup.
            SimulatorImage.Source = (ImageSource)Resources["GC2"];

            SaveButton.IsEnabled = false;
            Status.Content = SavedString;

            InitScreenAPI();

            WindowLoaded = true;
        }

        private void InitScreenAPI()
        {
            ScreenAPI.Initialize("License");
            ScreenAPI = new ScreenAPI();
            Config = ScreenAPI.GetRoomConfig();

            // Values are shown in meters, rounded to 3 decimals, matching the initial "Meters"
            // unit and GC2 device selections.
            ImageWidth.Text = Math.Round(Config.ScreenWidth_m, 3).ToString();
            ImageHeight.Text = Math.Round(Config.ScreenHeight_m, 3).ToString();

            DXTextBox.Text = Math.Round(Config.GC2Config.RightHandRoomOffset_m.X, 3).ToString();
            DYTextBox.Text = Math.Round(Config.GC2Config.RightHandRoomOffset_m.Y, 3).ToString();
            // Z is shown as a positive magnitude; it is stored negative when written back.
            DZTextBox.Text = Math.Round(Math.Abs(Config.GC2Config.RightHandRoomOffset_m.Z), 3).ToString();

            AzimuthTextBox.Text = Math.Round(Config.GC2Config.RightHandRotation_deg.AzimuthAdjust_deg, 3).ToString();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!WindowLoaded)
                return;

            // The shown box values are committed to the selected model's config first, so edits
            // not yet moved into Config are saved too.
            UpdateDeviceConfigWithTextboxValues(StringToModel(DeviceList.SelectedValue.ToString()));

            ScreenAPI.WriteSiteConfig(Config);

            MessageBox.Show("Successfully saved configuration to file", "Configuration Saved!", MessageBoxButton.OK);

            EditsMade = false;

            SaveButton.IsEnabled = false;
            Status.Foreground = Brushes.Green;
            Status.Content = SavedString;
        }

        private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!WindowLoaded)
                return;

            SimulatorImage.Source = (ImageSource)this.Resources[DeviceList.SelectedValue];

            // Filling the boxes for the new model fires TextChanged, which sets EditsMade;
            // restoring the saved flag keeps a device switch alone from counting as an edit.
            bool tempEdits = EditsMade;

            // RemovedItems[0] is the previous model, whose values are still in the boxes and must
            // be stored before they are overwritten.
            Model oldModel = StringToModel(e.RemovedItems[0].ToString());
            Model newModel = StringToModel(e.AddedItems[0].ToString());

            //save the current textbox values to the config class
            UpdateDeviceConfigWithTextboxValues(oldModel);

            UpdateTextboxValuesFromDeviceConfig(newModel);

            // The X offset cannot be edited while GCHawk is selected.
            DXTextBox.IsEnabled = DeviceList.SelectedValue.ToString() != "GCHawk";
            
            EditsMade = tempEdits;
            
            if (EditsMade)
            {
                Status.Foreground = Brushes.Red;
                Status.Content = ChangesString;
            }
            else
            {
                Status.Foreground = Brushes.Green;
                Status.Content = SavedString;
            }
            SaveButton.IsEnabled = EditsMade;
        }

        /// <summary>
        /// "GC2", "GC2T", "Kiosk" and any other unmatched string all map to Model.GC2.
        /// </summary>
        private Model StringToModel(string model)
        {
            switch (model)
            {
                case "GCQuad":
                    return Model.GCQ;
                case "GC3 / Launch Pro":
                    return Model.GC3;
                case "GCHawk":
                    return Model.GCH;
                default:
                    return Model.GC2;
            }
        }

        /// <summary>
        /// Converts stored meters to the shown unit, e.g. X = 0.5 m with Inches selected gives 0.5
        /// × 39.3701 = 19.68505, shown as "19.685"; azimuth stays in degrees.
        /// </summary>
        private void UpdateTextboxValuesFromDeviceConfig(Model model)
        {
            DeviceRoomConfig config = ConfigFromModel(model);

            double conversion = 1;
            if (UnitList.SelectedValue.ToString() == "Inches")
            {
                conversion = METERS_TO_INCHES;
            }
            else if (UnitList.SelectedValue.ToString() == "Feet")
            {
                conversion = METERS_TO_FEET;
            }
            DXTextBox.Text = Math.Round(config.RightHandRoomOffset_m.X * conversion, 3).ToString();
            DYTextBox.Text = Math.Round(config.RightHandRoomOffset_m.Y * conversion, 3).ToString();
            DZTextBox.Text = Math.Round(Math.Abs(config.RightHandRoomOffset_m.Z * conversion), 3).ToString();
            AzimuthTextBox.Text = Math.Round(config.RightHandRotation_deg.AzimuthAdjust_deg, 3).ToString();

        }

        private DeviceRoomConfig ConfigFromModel(Model model)
        {
            switch (model)
            {
                case Model.GCQ:
                    return Config.GCQConfig;
                case Model.GC3:
                    return Config.GC3Config;
                case Model.GCH:
                    return Config.GCHConfig;
                default:
                    return Config.GC2Config;
            }
        }

        /// <summary>
        /// Writes the boxes back in meters, mirroring one set of values onto both hands.
        /// </summary>
        private void UpdateDeviceConfigWithTextboxValues(Model model)
        {
            DeviceRoomConfig config = ConfigFromModel(model);

            double conversion = 1;
            if (UnitList.SelectedValue.ToString() == "Inches")
            {
                conversion = INCHES_TO_METERS;
            }
            else if (UnitList.SelectedValue.ToString() == "Feet")
            {
                conversion = FEET_TO_METERS;
            }
            // X is forced positive for the right hand and negative for the left, e.g. DX "-10" in
            // inches gives right X ≈ 0.254 and left X ≈ -0.254.
            config.RightHandRoomOffset_m.X = Math.Abs(double.Parse(DXTextBox.Text) * conversion);
            config.LeftHandRoomOffset_m.X = -Math.Abs(double.Parse(DXTextBox.Text) * conversion);
            config.RightHandRoomOffset_m.Y = double.Parse(DYTextBox.Text) * conversion;
            config.LeftHandRoomOffset_m.Y = double.Parse(DYTextBox.Text) * conversion;
            // Z is stored negative for both hands whatever sign was typed.
            config.RightHandRoomOffset_m.Z = -Math.Abs(double.Parse(DZTextBox.Text) * conversion);
            config.LeftHandRoomOffset_m.Z = -Math.Abs(double.Parse(DZTextBox.Text) * conversion);

            // Azimuth is taken as degrees with no unit conversion and is the same for both hands.
            config.RightHandRotation_deg.AzimuthAdjust_deg = double.Parse(AzimuthTextBox.Text);
            config.LeftHandRotation_deg.AzimuthAdjust_deg = double.Parse(AzimuthTextBox.Text);

            // Tee positions depend on the hand offsets, so they are recomputed after every
            // write-back.
            UpdateNominalTeesForDevice(model, config);
        }

        private void UpdateNominalTeesForDevice(Model model, DeviceRoomConfig config)
        {
            // Each tee is the hand offset plus the model's default device-to-tee offset for that
            // side (true for right, false for left).
            config.RightTeeOffset_m = config.RightHandRoomOffset_m + FSS.ScreenAPI.DefaultDeviceToTeeOffsetMeters(model, true);
            config.LeftTeeOffset_m = config.LeftHandRoomOffset_m + FSS.ScreenAPI.DefaultDeviceToTeeOffsetMeters(model, false);
        }

        private void UnitList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!WindowLoaded)
                return;

            // The unit labels show the selected unit's name.
            WidthUnitsLabel.Content = UnitList.SelectedValue;
            HeightUnitsLabel.Content = UnitList.SelectedValue;

            XUnitsLabel.Content = UnitList.SelectedValue;
            YUnitsLabel.Content = UnitList.SelectedValue;
            ZUnitsLabel.Content = UnitList.SelectedValue;

            // RemovedItems[0] is the unit the boxes are currently in.
            UpdateValuesUnitConversions(e.RemovedItems[0].ToString(), e.AddedItems[0].ToString());
        }

        /// <summary>
        /// Picks the factor from old to new unit; the same unit, or any unlisted pair, leaves the
        /// factor at 1.
        /// </summary>
        private void UpdateValuesUnitConversions(string oldUnits, string newUnits)
        {
            double conversion = 1;
            if (oldUnits == "Meters")
            {
                if(newUnits == "Feet")
                {
                    conversion = METERS_TO_FEET;
                }
                else if(newUnits == "Inches")
                {
                    conversion = METERS_TO_INCHES;
                }
            }
            else if(oldUnits == "Feet")
            {
                if (newUnits == "Meters")
                {
                    conversion = FEET_TO_METERS;
                }
                else if (newUnits == "Inches")
                {
                    conversion = FEET_TO_INCHES;
                }
            }
            else if(oldUnits == "Inches")
            {
                if (newUnits == "Feet")
                {
                    conversion = INCHES_TO_FEET;
                }
                else if (newUnits == "Meters")
                {
                    conversion = INCHES_TO_METERS;
                }
            }

            ConvertTextboxValues(conversion);
        }

        /// <summary>
        /// Rescales the five length boxes and rounds each to 3 decimals; the azimuth box is not
        /// touched.
        /// </summary>
        private void ConvertTextboxValues(double conversion)
        {
            ImageHeight.Text = Math.Round(double.Parse(ImageHeight.Text) * conversion, 3).ToString();
            ImageWidth.Text = Math.Round(double.Parse(ImageWidth.Text) * conversion, 3).ToString();

            DXTextBox.Text = Math.Round(double.Parse(DXTextBox.Text) * conversion, 3).ToString();
            DYTextBox.Text = Math.Round(double.Parse(DYTextBox.Text) * conversion, 3).ToString();
            DZTextBox.Text = Math.Round(double.Parse(DZTextBox.Text) * conversion, 3).ToString();
        }

        /// <summary>
        /// While any of the six boxes fails to parse, the device and unit lists and Save are
        /// disabled, because switching either list or saving runs double.Parse on every box; the
        /// status names the first such box.
        /// </summary>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!WindowLoaded)
                return;

            TextBox textBox = sender as TextBox;
            double value = 0;
            // The parsed value is thrown away; only whether each box parses matters, and the array
            // order decides which box name the status shows.
            TextBox invalidBox = Array.Find(new[] { ImageWidth, ImageHeight, DZTextBox, DXTextBox, DYTextBox, AzimuthTextBox },
                box => !Double.TryParse(box.Text, out value));

            Status.Foreground = Brushes.Red;
            Status.Content = ChangesString;

            // A sender that isn't a TextBox also locks the lists and Save.
            if (textBox == null || invalidBox != null) 
            {
                DeviceList.IsEnabled = false;
                UnitList.IsEnabled = false;

                SaveButton.IsEnabled = false;
                Status.Content = "Invalid value: " + (invalidBox ?? textBox).Name;
            }
            else
            {
                DeviceList.IsEnabled = true;
                UnitList.IsEnabled = true;

                EditsMade = true;

                SaveButton.IsEnabled = true;

                // Width and height are written into Config at once; a DZ edit also triggers this,
                // but the method only writes screen size, so offsets wait for a device switch or
                // Save.
                if (textBox.Name == "ImageWidth" || textBox.Name == "ImageHeight" || textBox.Name == "DZTextBox")
                {
                    UpdateRoomConfigWithValues();
                }
            }
        }

        /// <summary>
        /// Converts the width and height boxes from the shown unit to meters before storing them.
        /// </summary>
        private void UpdateRoomConfigWithValues()
        {
            double conversion = 1;
            if (UnitList.SelectedValue.ToString() == "Inches")
            {
                conversion = INCHES_TO_METERS;
            }
            else if (UnitList.SelectedValue.ToString() == "Feet")
            {
                conversion = FEET_TO_METERS;
            }

            Config.ScreenWidth_m = double.Parse(ImageWidth.Text) * conversion;
            Config.ScreenHeight_m = double.Parse(ImageHeight.Text) * conversion;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!WindowLoaded)
                return;

            if(EditsMade)
            {
                // Yes saves and then closes; No closes without saving; Cancel, or any other
                // result, stops the window from closing.
                switch (MessageBox.Show("You have unsaved changes. Would you like to save them?", "Unsaved Changes", MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.Yes:
                        // Null arguments work here because SaveButton_Click does not read them.
                        SaveButton_Click(null, null);
                        break;
                    case MessageBoxResult.No:    
                        break;
                    case MessageBoxResult.Cancel:
                    default:
                        e.Cancel = true;
                        return;
                }
            }
            
            base.OnClosing(e);
        }
    }
}
