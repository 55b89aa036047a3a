// The host's part of the calibration wizard, done here in place of the engine and the scene: it makes the
// objects the scripts' fields name (placeholders where the scene held art), wires the buttons as the scene
// would, maps typed lines to clicks, and prints what the scripts show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CalibrationWizard
{
    /// <summary>
    /// Stands in for the scene and the engine's editor wiring. Objects are made and their
    /// serialized fields filled by reflection. Typed words become actions in commands, and each
    /// frame the watches are read and compared against shown.
    /// </summary>
    public sealed class Wizard
    {
        /// <summary>
        /// Add looks a script name up in this assembly first, then among the engine's own types in
        /// the assembly that holds GameObject.
        /// </summary>
        private static readonly Assembly Scripts = typeof(CalibrationController).Assembly;
        private readonly Action<string> print;
        /// <summary>
        /// Parent of every pool template and prefab. It is deactivated in the constructor so those
        /// templates stay inactive, as prefab assets would be.
        /// </summary>
        private readonly Transform prefabs = new GameObject("Prefabs").transform;
        /// <summary>
        /// Maps the first word of a typed line to an action that gets the rest of the line as its
        /// argument, or "" when there is none.
        /// </summary>
        private readonly Dictionary<string, Action<string>> commands = new Dictionary<string, Action<string>>();
        /// <summary>
        /// Read in the order added. Each read returns the text one part of the interface shows
        /// right now.
        /// </summary>
        private readonly List<(string label, Func<string> read)> watches = new List<(string, Func<string>)>();
        /// <summary>
        /// Last value printed per watch label. Frame uses it so that only changes are printed.
        /// </summary>
        private readonly Dictionary<string, string> shown = new Dictionary<string, string>();
        private readonly CalibrationController controller;
        private readonly Component facade;

        /// <summary>
        /// Set only by the quit command. Program then keeps stepping frames for one more second
        /// before it exits.
        /// </summary>
        public bool Quit { get; private set; }

        /// <summary>The scene: made in the order a scene holds it, so the facade starts before the controller.</summary>
        public Wizard(Action<string> print)
        {
            this.print = print;
            prefabs.gameObject.SetActive(false);
            new GameObject("Dispatcher").AddComponent<UnityMainThreadDispatcher>();
            Add(new GameObject("Locator"), "Locator");
            var version = Wire(Add(new GameObject("Version"), nameof(VersionComponent)));
            Wire(Add(new GameObject("AppVersion"), nameof(AppVersionTextComponent)));
            var message = Wire(Add(new GameObject("Message"), nameof(MessageComponent)));
            var uploadError = Add(new GameObject("UploadError"), nameof(UploadErrorComponent));
            Wire(uploadError, ("messageTitleText", Label("Error")), ("messageBodyText", Label("The calibration could not be completed.")),
                ("buttonContinueText", Label("Continue")), ("buttonGuideText", Label("Check Guide")));
            var heightWarning = Wire(Add(new GameObject("HeightWarning"), nameof(PopupHeightWarningComponent)));
            // Visible reads CanvasGroup alpha, so these two popups start hidden. Their watches
            // stay silent until a script raises the alpha.
            message.GetComponent<CanvasGroup>().alpha = uploadError.GetComponent<CanvasGroup>().alpha = 0;
            Wire(Add(new GameObject("Refresh"), nameof(RefreshAnimatorComponent)));

            facade = Wire(Add(new GameObject("Facade"), "CalibrationFacade"),
                ("calibrationPointPool", Pool("CalibrationPoint", 40, nameof(CalibrationPointComponent))),
                ("outboardGridPool", Pool("OutboardZone", 56, nameof(OutboardCalibrationZoneComponent), nameof(CustomMeshComponent))),
                ("inboardGridLeftPool", Pool("InboardZone", 20, nameof(InboardCalibrationZoneComponent), nameof(CustomMeshComponent))),
                ("inboardGridRightPool", Pool("InboardZone", 20, nameof(InboardCalibrationZoneComponent), nameof(CustomMeshComponent))),
                ("deviceSlotPool", Pool("DeviceSlot", 3, nameof(DeviceButtonComponent), nameof(Image))),
                ("calibrationRayPrefab", Prefab("CalibrationRay", nameof(CalibrationPointRayComponent)).gameObject));
            // The observer comes before the controller: on connecting, the device's last samples load before capture starts.
            var observer = Wire(Add(new GameObject("Observer"), nameof(CalibrationObserver)), ("uploadErrorComponent", uploadError));
            // One fade panel per CalibrationPanel name, named after it and kept in the enum's
            // order. The controller's screen array is then in the same order as the enum's values.
            var panels = Enum.GetNames(typeof(CalibrationController.CalibrationPanel)).Select(n => Add(new GameObject(n), nameof(FadePanelComponent))).ToArray();
            controller = (CalibrationController)Wire(Add(new GameObject("Controller"), nameof(CalibrationController)),
                ("mainCalibrationAppScreens", panels.Cast<FadePanelComponent>().ToArray()),
                ("_calibrationBoundariesWarning", heightWarning.GetComponent<FadePanelComponent>()));

            // The three input fields and unit texts pair up by index. The room watch prints field
            // i with unit text i.
            var room = Add(new GameObject("Room"), nameof(RoomGeneratorComponent));
            var fields = new[] { "Width", "Height", "Distance" }.Select(n => new GameObject(n).AddComponent<TMP_InputField>()).ToArray();
            var units = Enumerable.Range(1, 3).Select(i => new GameObject("UnitText" + i).AddComponent<TextMeshProUGUI>()).ToArray();
            Wire(room, ("inputFields", fields), ("unitText", units));
            // The numpad writes into the same three fields the room generator reads, in the order
            // width, height, distance.
            var numpad = Wire(Add(new GameObject("Numpad"), nameof(NumpadScript)),
                ("ScreenWidthInputField", fields[0]), ("ScreenHeightInputField", fields[1]), ("DistanceToScreenInputField", fields[2]));
            // Each digit button calls InputValue with its digit as a string, fixed when wired.
            // Pressing it with the "5" command calls InputValue("5").
            for (int i = 0; i <= 9; i++) Listen(numpad, "Button" + i, "InputValue", i.ToString());
            Listen(numpad, "ButtonDot", "InputValue", ".");
            Listen(numpad, "ButtonDel", "Del");
            Listen(numpad, "NumpadButton", "SendValue");

            // The buttons of the panels, as the scene wires them.
            // "next" is the main menu's start button there, and the wizard's next button (connect, on the device page) elsewhere.
            var nextButton = ((Component)Get(controller, "nextButton")).GetComponent<CanvasGroup>();
            // Only outside the main menu does the button's CanvasGroup decide. When it is not
            // interactable, nothing is called and a note is printed instead.
            commands["next"] = a =>
            {
                if (Panel != "MainMenu" && !nextButton.interactable) print("(the next button is hidden)");
                else Call(controller, Panel == "DeviceConnection" ? "HandleConnectToDevice" : "HandleNext");
            };
            // This overload calls the method directly. The overload taking a Button presses it, so
            // every listener on that button runs.
            Click("previous", controller, "HandlePrevious");
            Click("offline", (Button)Get(controller, "_continueOfflineButton"));
            Click("refresh", facade, "Refresh");
            // Listen returns the button it wired, so this command presses the controller's button.
            // That runs facade.SetCenterLine along with any listener the controller added itself.
            Click("centre", Listen(controller, "_setCenterLineAPlaneButton", facade, "SetCenterLine"));
            Click("ground", Listen(controller, "_setGroundAPlaneButton", facade, "SetGroundPlane"));
            Click("finish", facade, "FinishCalibration");
            Click("save", controller, "HandleSaveCalibration");
            Click("load", facade, "LoadCalibration");
            Click("delete", facade, "DeleteCalibration");
            Click("reset", facade, "ResetCalibrationProcess");
            Click("next-device", controller, "HandleSetupNextDevice");
            Click("ok", (Button)Get(heightWarning, "_okButton"));
            Click("continue", (Button)Get(uploadError, "buttonContinue"));
            Click("guide", (Button)Get(uploadError, "buttonGuide"));
            Click("del", (Button)Get(numpad, "ButtonDel"));
            Click("enter", (Button)Get(numpad, "NumpadButton"));
            // Any argument other than "yes", including none, passes false.
            commands["impact"] = a => Call(controller, "ForkOnImpactScreenSelection", a == "yes");
            commands["mat"] = a => Call(room, "ToggleIsUsingHittingMat", a == "yes");
            commands["inches"] = a => Call(room, "ToggleIsUsingInches", a == "yes");
            // A non-number argument makes int.Parse throw; Type catches it and prints it. A valid
            // one selects the box first and then opens the numpad, so the numpad shows that box.
            commands["field"] = a => { Call(numpad, "SetSelectedBox", int.Parse(a)); Call(numpad, "ShowHideNumpad", true); };
            // Counts from 1 over active slots only. "device 2" is the second slot that is
            // currently shown, and a number past the end throws inside ElementAt, which Type
            // reports.
            commands["device"] = a => Slots().ElementAt(int.Parse(a) - 1).TriggerAction();
            // The controller's quit handler runs before Quit is raised, so anything it prints
            // comes first.
            commands["quit"] = a => { Call(controller, "HandleQuitGame"); Quit = true; };
            // One single-character command per numpad key. Type's command list leaves these out by
            // showing only names longer than one character.
            foreach (var key in "0123456789.") Click(key.ToString(), (Button)Get(numpad, key == '.' ? "ButtonDot" : "Button" + key));

            // What the scripts show.
            Watch("version", () => ((TMP_Text)version.GetComponent<TextMeshProUGUI>()).text);
            // Each watch prints when its text changes. An empty text means the part is not shown.
            Watch("panel", () => Panel);
            Watch("message", () => Visible(message) ? $"{TextOf(message, "messageTitleText")} {TextOf(message, "messageBodyText")}" : "");
            Watch("popup", () => Visible(uploadError) ? $"{TextOf(uploadError, "messageTitleText")} | {TextOf(uploadError, "messageBodyText")} | buttons: " +
                string.Join(", ", new[] { "buttonContinue", "buttonGuide" }.Where(b => ((Button)Get(uploadError, b)).gameObject.activeSelf).Select(b => TextOf(uploadError, b + "Text"))) : "");
            // The warning text is fixed here; only the popup's visibility comes from the script.
            Watch("height warning", () => Visible(heightWarning) ? "The device height is outside 9 to 11 ft." : "");
            // A slot is marked selected when its image's green channel is above 0.8. The list is
            // empty while the facade's count text is empty.
            Watch("devices", () => TextOf(facade, "DevicesCountText") == "" ? "" : $"{TextOf(facade, "DevicesCountText")}: " + string.Join(", ", Slots().Select(s =>
                $"{s.GetDeviceModelText().text} {s.GetDeviceSerialText().text}{(s.GetComponent<Image>().color.g > 0.8f ? " (selected)" : "")}")));
            Watch("connected device", () => TextOf(observer, "connectedDevice3DText"));
            // Empty while no inboard zone exists. Otherwise hitting-area and room progress are
            // printed together, for example "hitting area 3/40 zones complete, room 0/56 zones
            // complete".
            Watch("zones", () => Complete<InboardCalibrationZoneComponent>() is var hitting && hitting == "" ? "" : $"hitting area {hitting}, room {Complete<OutboardCalibrationZoneComponent>()}");
            Watch("floor markers", () => UnityEngine.Object.FindObjectsOfType<CalibrationPointComponent>().Length is int n && n > 0 ? $"{n} wand points drawn" : "");
            Watch("height", () => TextOf(controller, "_calibrationHeightResult"));
            // Shown only on the room measurement panel. The hitting mat is read from the room
            // generator's field, not from the toggle command.
            Watch("room", () => Panel != "EnterRoomMeasurements" ? "" : string.Join(", ", fields.Select((f, i) => $"{f.gameObject.name} {f.text} {units[i].text}")) + ((bool)Get(room, "isUsingHittingMat") ? ", hitting mat" : ""));
            Watch("numpad", () => ((GameObject)Get(numpad, "OpenNumpad")).activeSelf ? TextOf(numpad, "ValueButtonText") : "");
        }

        /// <summary>
        /// Text form of the controller's currentPanelIndex field. The "next" command and the room
        /// watch compare it against panel names such as "MainMenu".
        /// </summary>
        public string Panel => Get(controller, "currentPanelIndex").ToString();

        /// <summary>A typed line: the click a user would make; any other line lists the commands.</summary>
        public void Type(string line)
        {
            // Splits off only the first word. "field 2" gives command "field" and argument "2",
            // while an empty line gives "" and so prints the command list.
            var words = line.Trim().Split(new[] { ' ' }, 2);
            if (!commands.TryGetValue(words[0], out var command)) print("Commands: " + string.Join(" ", commands.Keys.Where(k => k.Length > 1)) + " | numpad keys 0-9 . | wait <seconds>");
            else try { command(words.Length > 1 ? words[1] : ""); } catch (Exception e) { print($"({line}: nothing to click: {(e.InnerException ?? e).Message})"); }
        }

        /// <summary>Prints each shown value that changed since the last frame.</summary>
        public void Frame()
        {
            foreach (var (label, read) in watches)
            {
                string value;
                // A watch that throws shows its exception's type name as its value. Falling into
                // or recovering from that state is printed once, like any change.
                try { value = read(); } catch (Exception e) { value = e.GetType().Name; }
                // The first reading prints only if it is non-empty; after that any change prints,
                // and an empty value prints as "(gone)". Example: popup reads "" and nothing is
                // printed, then a title and the popup is printed, then "" and "[popup] (gone)" is
                // printed.
                if (shown.TryGetValue(label, out var last) ? last != value : value.Length > 0) print($"[{label}] {(value.Length > 0 ? value : "(gone)")}");
                shown[label] = value;
            }
        }

        private void Watch(string label, Func<string> read) => watches.Add((label, read));
        private void Click(string command, Button button) => commands[command] = a => button.Press();
        private void Click(string command, Component target, string method) => commands[command] = a => Call(target, method);

        /// <summary>Wires a serialized button's click to a method, as the scene's persistent listeners do.</summary>
        private static Button Listen(Component owner, string field, string method, params object[] args) => Listen(owner, field, owner, method, args);

        /// <summary>
        /// The button comes from owner's serialized field and the call goes to target. The
        /// arguments are captured now, so every click passes the same values.
        /// </summary>
        private static Button Listen(Component owner, string field, Component target, string method, params object[] args)
        {
            var button = (Button)Get(owner, field);
            button.onClick.AddListener(() => Call(target, method, args));
            return button;
        }

        /// <summary>
        /// Reads the facade's deviceSlots field as poolables and keeps only slots whose object is
        /// active. Hidden pooled slots never count toward "device N".
        /// </summary>
        private IEnumerable<DeviceButtonComponent> Slots() =>
            ((System.Collections.IEnumerable)Get(facade, "deviceSlots")).Cast<IPoolable>().Select(p => p.GetTransform().GetComponent<DeviceButtonComponent>()).Where(s => s.gameObject.activeSelf);

        /// <summary>
        /// Counts zones whose threshold is reached against all zones found, for example 5 of 20
        /// gives "5/20 zones complete". It gives "" when there are none.
        /// </summary>
        private static string Complete<T>() where T : CalibrationZoneComponent
        {
            var zones = UnityEngine.Object.FindObjectsOfType<T>();
            if (zones.Length == 0) return "";
            return $"{zones.Count(z => z.GetHasThresholdBeenReached)}/{zones.Length} zones complete";
        }

        private static bool Visible(Component c) => c.GetComponent<CanvasGroup>().alpha > 0;
        /// <summary>
        /// Tries a TextMeshPro text first, then a legacy Text. A field of any other type makes the
        /// cast throw, which a watch shows as the exception's name.
        /// </summary>
        private static string TextOf(Component c, string field) => Get(c, field) is TMP_Text t ? t.text : ((Text)Get(c, field)).text;
        /// <summary>
        /// The object is named after its text, so the popup's labels appear under their own words.
        /// </summary>
        private static TextMeshProUGUI Label(string text) { var t = new GameObject(text).AddComponent<TextMeshProUGUI>(); t.text = text; return t; }

        /// <summary>A pool asset whose prefab carries the given scripts.</summary>
        private ObjectPoolingController Pool(string name, int size, params string[] scripts)
        {
            // The ?. below skips the mesh for prefabs without a CustomMeshComponent, such as
            // points and device slots. The eight corners take x from the ±1 list halved, y -0.5
            // for the first four, and z -0.5 for indices 0, 1, 6, 7; index 2 gives (0.5, -0.5,
            // 0.5).
            var prefab = Prefab(name, scripts);
            // Zone meshes are unit boxes that the facade places and scales; inboard zones get their own shape.
            prefab.GetComponent<CustomMeshComponent>()?.GenerateMesh(new[] { -1, 1, 1, -1, -1, 1, 1, -1 }
                .Select((x, i) => new Vector3(x * .5f, i < 4 ? -.5f : .5f, (i == 0 || i == 1 || i == 6 || i == 7 ? -.5f : .5f))).ToArray());
            // The pool is a plain object, not a component. Set skips a field name it does not
            // find, so a misspelled name leaves that setting unset without any error.
            var pool = new ObjectPoolingController();
            Set(pool, "poolableToCreate", prefab.gameObject);
            Set(pool, "poolSize", size);
            return pool;
        }

        /// <summary>
        /// The prefab hangs under the inactive prefabs root, and each script on it is wired like a
        /// scene object.
        /// </summary>
        private Transform Prefab(string name, params string[] scripts)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabs);
            foreach (var script in scripts) Wire(Add(prefab, script));
            // Calibration points also get a renderer and an array of five blank materials, filled
            // before anything clones the prefab.
            if (prefab.GetComponent<CalibrationPointComponent>() is CalibrationPointComponent point)
            {
                Add(prefab, nameof(MeshRenderer));
                Set(point, "materials", Enumerable.Range(0, 5).Select(i => new Material()).ToArray());
            }
            return prefab.transform;
        }

        /// <summary>Adds a script by name, after the components it requires.</summary>
        private static Component Add(GameObject g, string type) => Add(g, Scripts.GetType(type) ?? typeof(GameObject).Assembly.GetTypes().First(t => t.Name == type));

        /// <summary>
        /// Reads RequireComponent from attribute data and takes its first constructor argument.
        /// Each required type is added first, recursively, unless already present. AddComponent is
        /// invoked generically because the type is known only at run time.
        /// </summary>
        private static Component Add(GameObject g, Type type)
        {
            foreach (var required in type.GetCustomAttributesData().Where(a => a.AttributeType.Name == "RequireComponent"))
                if (!HasComponent(g, (Type)required.ConstructorArguments[0].Value)) Add(g, (Type)required.ConstructorArguments[0].Value);
            return (Component)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(g, null);
        }

        private static bool HasComponent(GameObject g, Type type) =>
            typeof(GameObject).GetMethod("GetComponent").MakeGenericMethod(type).Invoke(g, null) != null;

        /// <summary>
        /// Sets the given fields, then gives every other empty serialized field a blank placeholder: the object's own
        /// component of that type if it has one, else a child object holding one.
        /// </summary>
        private static Component Wire(Component c, params (string field, object value)[] values)
        {
            foreach (var (field, value) in values) Set(c, field, value);
            // Explicit values are set first, so the null check below leaves them alone. Only
            // fields marked SerializeField that are still null are filled; other fields stay as
            // they are.
            foreach (var f in Fields(c.GetType()).Where(f => f.GetCustomAttribute<SerializeField>() != null && f.GetValue(c) == null))
            {
                // Checked in this order: a new material, then a child object named after the
                // field, then the object's own component of that type (never for Transform), then
                // a child's transform. Last comes a new child holding a freshly wired component,
                // which fills nested fields too.
                if (f.FieldType == typeof(Material)) f.SetValue(c, new Material());
                else if (f.FieldType == typeof(GameObject)) f.SetValue(c, Child(c, f.Name));
                else if (typeof(Component).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(Transform) && HasComponent(c.gameObject, f.FieldType))
                    f.SetValue(c, typeof(GameObject).GetMethod("GetComponent").MakeGenericMethod(f.FieldType).Invoke(c.gameObject, null));
                else if (f.FieldType == typeof(Transform)) f.SetValue(c, Child(c, f.Name).transform);
                else if (typeof(Component).IsAssignableFrom(f.FieldType)) f.SetValue(c, Wire(Add(Child(c, f.Name), f.FieldType)));
            }
            return c;
        }

        private static GameObject Child(Component parent, string name)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent.transform);
            return g;
        }

        /// <summary>
        /// Walks from the type up through its base classes and yields each level's fields, private
        /// ones included. Derived fields come first, so a name reused in a subclass resolves to the
        /// subclass's field.
        /// </summary>
        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }

        /// <summary>
        /// Get throws when no field has the name, while Set does nothing in that case.
        /// </summary>
        private static object Get(object o, string field) => Fields(o.GetType()).First(f => f.Name == field).GetValue(o);
        private static void Set(object o, string field, object value) => Fields(o.GetType()).FirstOrDefault(f => f.Name == field)?.SetValue(o, value);

        /// <summary>
        /// The method is picked by name and argument count alone, taking the first match. A
        /// throwing method arrives wrapped in an outer exception, which Type unwraps.
        /// </summary>
        private static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(o, args);
    }
}
