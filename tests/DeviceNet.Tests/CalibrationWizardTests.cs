/*
 * Runs the calibration wizard headless against a device and a calibration server on loopback,
 * driving it with typed commands and reading back the lines it shows. WizardRun prepares each
 * start: it points the persistent data path at a fresh folder, writes a Config.json naming a free
 * port, resets the engine and the wizard's static state, then steps frames until the start-up
 * server check answers. Until searches only lines shown after its previous match, so a series of
 * Until calls must follow the order in which the wizard shows them. Disposing resets the engine
 * and closes the device and server, so each test starts from an empty scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CalibrationServerStandIn;
using CalibrationWizard;
using CommonNet.Math;
using CydeRel;
using CydeRel.Services;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Device = DeviceStandIn.Device;

namespace DeviceNet.Tests
{
    /// <summary>The wizard as the example hosts it, with the device and the calibration server stand-ins on 127.0.0.1.</summary>
    internal sealed class WizardRun : IDisposable
    {
        /// <summary>
        /// Root of the persistent data folder; passing it to a later WizardRun reuses that run's
        /// saved files, as the wand-file test does.
        /// </summary>
        public readonly string Data;
        /// <summary>
        /// Every line the wizard shows, in order; Until reads it from the index in seen onward.
        /// </summary>
        public readonly List<string> Shown = new List<string>();
        public readonly Device Device;
        public readonly CalibrationServer Server;
        public readonly Wizard Wizard;
        /// <summary>
        /// Index just past the last line Until matched; lines before it are never searched again.
        /// </summary>
        private int seen;

        /// <summary>A start of the program: a new session folder, in a new data folder unless one is given.</summary>
        public WizardRun(bool server = true, string samples = null, bool falcon = false, string data = null)
        {
            // A GUID-named temp folder keeps runs apart, so files from one test do not turn up in
            // the next.
            Data = data ?? Path.Combine(Path.GetTempPath(), "wizard-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Data);
            // Clears the private static flag so that GetCalibrationFolderPath makes a new session
            // folder for this run rather than reusing one made earlier in the same process.
            typeof(GlobalVariablesManager).GetField("folderCreated", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so
            // the calibration server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Written before the wizard is built, so it finds the server at the port chosen above
            // and discovers devices on 127.0.0.1.
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "Config.json"), $"{{\"ServerEndpoint\":\"http://127.0.0.1:{port}/\",\"DiscoveryAddress\":\"127.0.0.1\"}}");
            // Destroys objects left by a previous run, so the new wizard finds only its own
            // components.
            Engine.Reset();
            // As in a new process, calibration systems of earlier runs no longer hear the quit.
            typeof(Application).GetField("quitting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // Unless a file is given, the device sends the room and hitting-area sets that
            // RoomSamples builds, with 2 ms between sets.
            Device = new Device(falcon, Rig.Serial, samples ?? RoomSamples()) { SampleIntervalMs = 2 };
            Server = new CalibrationServer(port);
            // With server false the port stays closed, which sends the wizard down its offline
            // path.
            if (server) Server.Start();
            // Shown.Add is the wizard's output, so every line it shows lands in Shown.
            Wizard = new Wizard(Shown.Add);
            // Half a second of frames lets the scene start up before the server check is polled.
            Frames(0.5f);
            // The wizard's start-up check of the server has answered (the first call under mono is slow).
            var online = typeof(CalibrationController).GetField("isInitiallyOnline", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Reads the controller's private isInitiallyOnline by reflection and steps until it
            // turns true or 20 seconds pass; with server false the condition fails at once and no
            // steps are taken.
            for (var end = DateTime.UtcNow.AddSeconds(20); server && !(bool)online.GetValue(UnityEngine.Object.FindObjectOfType<CalibrationController>()) && DateTime.UtcNow < end;) Step();
        }

        /// <summary>
        /// After each line a tenth of a second of frames passes, so the wizard handles one command
        /// before the next arrives.
        /// </summary>
        public void Type(params string[] lines)
        {
            foreach (var line in lines) { Wizard.Type(line); Frames(0.1f); }
        }

        /// <summary>Steps frames until a line shown after the last one found holds the text.</summary>
        public void Until(string text)
        {
            // On timeout the message lists the lines shown since the last match, so a failure
            // shows what did appear.
            var end = DateTime.UtcNow.AddSeconds(40);
            while (Shown.Skip(seen).All(s => !s.Contains(text)))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException(text + " not shown; shown: " + string.Join("\n", Shown.Skip(seen)));
                Step();
            }
            // FindIndex from seen finds the first match, and +1 moves past it. Example: with Shown
            // = [a, b, c] and seen 0, Until("b") sets seen to 2, so a second Until("b") waits for
            // a new b.
            seen = Shown.FindIndex(seen, s => s.Contains(text)) + 1;
        }

        public void Frames(float seconds)
        {
            // Measured on Time.time, so the wait is in game time, not wall-clock time.
            for (float end = Time.time + seconds; Time.time < end;) Step();
        }

        private void Step()
        {
            // The engine steps first, then the wizard's frame; the 2 ms sleep gives the device and
            // server threads time to answer.
            Engine.Step();
            Wizard.Frame();
            Thread.Sleep(2);
        }

        /// <summary>Connects the device, then steps back to the device page, which stops the capture.</summary>
        public void Connect(string model = "GCHawk")
        {
            // The device page lists what discovery found; selecting device 1 and pressing next
            // connects it and starts mapping.
            Type("next");
            Until($"[devices] 1 Devices: {model} 20001");
            Type("device 1", "next");
            Until("[panel] MapHittingArea");
            // Half a second of mapping frames passes before stepping back.
            Frames(0.5f);
            Type("previous");
            Until("[panel] DeviceConnection");
        }

        /// <summary>Connects the device and maps both areas: the wizard asks for the centre line.</summary>
        public void Map()
        {
            // Unlike Connect, this waits for the impact screen, which follows the mapping of every
            // zone.
            Type("next");
            Until("[devices] 1 Devices: GCHawk 20001");
            Type("device 1", "next");
            Until("[panel] ImpactScreen");
            // Confirming the impact screen leads to the centre-line page.
            Type("impact yes");
            Until("[panel] SetCenterLine");
        }

        /// <summary>Maps, then sets centre line and ground plane: the wizard waits to finish.</summary>
        public void MapAndSetLines()
        {
            // Each Until waits in turn, so the centre line must be set before the ground plane.
            Map();
            Type("centre");
            Until("[panel] SetGroundPlane");
            Type("ground");
            Until("[panel] FinalizeCalibration");
        }

        /// <summary>
        /// The stand-in's wand file with sample sets over every room zone and then every hitting-area zone, five each,
        /// the wand lying along the device's X axis; the ground plane at the given depth below the device.
        /// </summary>
        public static string RoomSamples(double floorMM = 2900)
        {
            // Everything except SampleSets and the orthogonal Y values is kept from
            // wand-samples.json in the working directory.
            var file = JObject.Parse(File.ReadAllText("wand-samples.json"));
            // One centre per room zone: the midpoint of its start and end, with the zone's Y used
            // as world Z; cameras 0 and 3 see these sets.
            var room = new OutboardZoneDataModel(false).GetOutboardSubZones.Select(z =>
                (x: (z.StartPositionMillimeter.X + z.EndPositionMillimeter.X) / 2, z: (z.StartPositionMillimeter.Y + z.EndPositionMillimeter.Y) / 2, cameras: new byte[] { 0, 3 }));
            // The scene draws a hitting-area zone at (-Z, X) where the wand's rays fall at (Z, X).
            var sides = new (Func<ImagePoint, double, Vector3D> map, byte[] cameras)[] { (CameraToWorldProcessor.Hawk.LeftInboard, new byte[] { 3, 1 }), (CameraToWorldProcessor.Hawk.RightInboard, new byte[] { 0, 2 }) };
            // The midpoint of each polygon's corners gives the zone centre, with Z negated to
            // match how the scene draws it.
            var hitting = sides.SelectMany(side => new InboardZoneDataModel(side.map, false).InboardSubZonePolygons.Select(p =>
                    (x: (p.TopLeftWorldPositionMillimeters.X + p.BottomRightWorldPositionMillimeters.X) / 2,
                     z: -(p.TopLeftWorldPositionMillimeters.Z + p.BottomRightWorldPositionMillimeters.Z) / 2, cameras: side.cameras)));
            // The counter is pre-incremented, so frame IDs start at 1001.
            uint frame = 1000;
            // Five identical sets per zone: with 56 room zones and 40 hitting-area zones, as the
            // mapping test counts them, that is 480 sets, frames 1001 to 1480. FromObject
            // serializes each set straight away, so the inner Select reads frame after ++frame and
            // every sample carries its set's frame ID.
            file["SampleSets"] = new JArray(room.Concat(hitting).SelectMany(c => Enumerable.Repeat(c, 5)).Select(c => JObject.FromObject(new
            {
                FrameID = ++frame,
                Samples = c.cameras.Select(id => new { FrameID = frame, CameraID = id, Points = new[] { 400, 500, 700, 900 }.Select(y => new { X = 600, Y = y }) }),
                WorldPoints = new[] { 0, 100, 350, 600 }.Select(d => new { X = c.x - d, Y = -2650.0, Z = c.z })
            })));
            // Overwriting the Y of every orthogonal point puts the ground plane floorMM below the
            // device, 2900 mm by default.
            foreach (var point in file["OrthogonalSampleSet"]["WorldPoints"]) point["Y"] = -floorMM;
            // Every call overwrites the same file, so the last call's floor depth holds for
            // anything that reads room-samples.json later.
            File.WriteAllText("room-samples.json", file.ToString());
            return "room-samples.json";
        }

        /// <summary>
        /// Resetting the engine first clears the scene before the device and server close.
        /// </summary>
        public void Dispose()
        {
            Engine.Reset();
            Device.Dispose();
            Server.Dispose();
        }
    }

    public class CalibrationWizardTests
    {
        [Fact]
        public void Start_shows_the_version_makes_the_session_folder_and_checks_the_server()
        {
            // With the server online, next leads straight from the start page to the device page;
            // the second run, offline, stops at the internet check until offline is typed.
            using (var run = new WizardRun())
            {
                run.Until("[version] v1.0.0");
                // The folder name must end in FilesCreatedOn, then two digits, three word
                // characters, two digits, an underscore and digits.
                Assert.Matches(@"FilesCreatedOn\d\d\w{3}\d\d_\d+$", GlobalVariablesManager.GetCalibrationFolderPath());
                run.Type("next");
                run.Until("[panel] DeviceConnection");
            }
            using (var run = new WizardRun(server: false))
            {
                run.Type("next");
                run.Until("[panel] InitialInternetCheck");
                run.Type("offline");
                run.Until("[panel] DeviceConnection");
            }
        }

        [Fact]
        public void Device_page_lists_and_connects_the_device_or_simulated_ones()
        {
            using (var run = new WizardRun(samples: "wand-samples.json"))
            {
                // A second device with its own discovery off, added to the first device's Others,
                // is still listed as 20002.
                run.Device.Others.Add(new Device(false, "20002", null, discovery: false));
                run.Type("next");
                run.Until("[devices] 2 Devices: GCHawk 20001, GCHawk 20002");
                run.Type("device 1");
                // Selecting marks the device as selected in the list before next connects it.
                run.Until("[devices] 2 Devices: GCHawk 20001 (selected), GCHawk 20002");
                run.Type("next");
                run.Until("[panel] MapHittingArea");
                run.Until("[connected device] GCHawk 20001");
                // The device records the IDs of the messages it receives; connecting must have
                // sent 0x0203.
                Assert.Contains((ushort)0x0203, run.Device.Received);
            }
            // With simulated buttons on, the page lists three devices, the count the other
            // device-page test restores; the finally turns the shared flag back off for later
            // tests.
            GlobalVariablesManager.Instance._simulateDeviceButtons = true;
            try
            {
                using (var run = new WizardRun())
                {
                    run.Type("next");
                    run.Until("[devices] 3 Devices: ");
                }
            }
            finally { GlobalVariablesManager.Instance._simulateDeviceButtons = false; }
        }

        [Fact]
        public void Mapping_fills_every_zone_then_shows_the_impact_screen()
        {
            using var run = new WizardRun();
            run.Type("next");
            run.Until("[devices] 1 Devices");
            run.Type("device 1", "next");
            run.Until("[panel] ImpactScreen");
            // Mapping both areas shows the counts of complete zones: 40 of 40 hitting-area zones
            // and 56 of 56 room zones.
            run.Until("[message] Success! Hitting area and room area is mapped.");
            Assert.Contains(run.Shown, s => s == "[zones] hitting area 40/40 zones complete, room 56/56 zones complete");
            // By the impact screen, the device has received 0x0230.
            Assert.Contains((ushort)0x0230, run.Device.Received);
            // Back from the impact screen, both areas mapped: next leads on again.
            run.Type("previous", "previous");
            run.Until("[panel] MapHittingArea");
            run.Type("next", "next");
            run.Until("[panel] ImpactScreen");
        }

        [Fact]
        public void Areas_mapped_while_a_previous_file_loads_lead_to_the_impact_screen()
        {
            using var run = new WizardRun();
            // The file draws one sample set a frame; the capture, sent at once, maps both areas while it loads.
            run.Device.SampleIntervalMs = 0;
            GlobalVariablesManager.EnsureCalibrationFolderExists();
            // The constructor wrote room-samples.json, which becomes the saved sample file for
            // serial 20001 in this run's session folder.
            File.Copy("room-samples.json", Path.Combine(GlobalVariablesManager.GetCalibrationFolderPath(), "WandSamples20001.json"));
            run.Type("next");
            run.Until("[devices] 1 Devices");
            run.Type("device 1", "next");
            run.Until("[panel] ImpactScreen");
        }

        [Fact]
        public void Centre_line_and_ground_plane_report_success_or_where_to_move_the_wand()
        {
            using (var run = new WizardRun(samples: "wand-samples.json"))
            {
                // Connect leaves the wizard on the device page; centre and ground are typed
                // straight after, and each reports success.
                run.Connect();
                run.Type("centre");
                run.Until("[message] Success! Center line is set.");
                run.Type("ground");
                run.Until("[message] Success! Ground Plane is set.");
            }
            // A Falcon with up-to-date firmware checks where the wand lies: here 300 mm too far along Z.
            var samples = JObject.Parse(File.ReadAllText("wand-samples.json"));
            // Every zero-azimuth point gets Z = 300.
            foreach (var point in samples["ZeroAzimuthSampleSet"]["WorldPoints"]) point["Z"] = 300;
            File.WriteAllText("moved.json", samples.ToString());
            using (var run = new WizardRun(samples: "moved.json", falcon: true))
            {
                run.Connect("Falcon");
                run.Type("centre");
                // With the wand 300 mm too far along Z, the Falcon run tells the user to move it
                // left.
                run.Until("[message] Error setting Center Line! Please move wand to the left and try setting Center Line again");
            }
        }

        [Fact]
        public void Finish_uploads_sends_the_file_resets_the_device_and_shows_the_height()
        {
            // RoomSamples(2500) puts the ground plane 2500 mm below the device.
            using var run = new WizardRun(samples: WizardRun.RoomSamples(2500));
            run.MapAndSetLines();
            run.Type("finish");
            run.Until("[panel] FinishingCalibration");
            run.Until("[panel] CalibrationComplete");
            // 2500 mm is about 8.2 ft, outside 9 to 11 ft, so the warning shows.
            run.Until("[height warning] The device height is outside 9 to 11 ft.");
            // 2500 / 25.4 = 98.425 in, which is 8 ft 2.425 in, shown as 2.4.
            run.Until("[height] The device is installed at 8 ft 2.4 in.");
            // The file sent to the device is JSON whose HeightMM matches the floor depth.
            var file = JObject.Parse(Encoding.UTF8.GetString(run.Device.Files["cal.bin"]));
            Assert.Equal(2500, (double)file["HeightMM"]);
            // After finishing, the device has received 0x0FFF.
            Assert.Contains((ushort)0x0FFF, run.Device.Received);
        }

        [Fact]
        public void Finish_shows_why_it_failed()
        {
            // The server rejects a tilted ground plane: the samples file is reported bad, to be deleted.
            var samples = JObject.Parse(File.ReadAllText(WizardRun.RoomSamples()));
            // The last orthogonal point sits at -2700 while the others stay at -2900, which tilts
            // the plane.
            samples["OrthogonalSampleSet"]["WorldPoints"].Last["Y"] = -2700;
            File.WriteAllText("tilted.json", samples.ToString());
            using var run = new WizardRun(samples: "tilted.json");
            run.MapAndSetLines();
            run.Type("finish");
            // The wizard stays on the finalize page when the upload fails.
            run.Until("[panel] FinalizeCalibration");
            run.Until("[popup] Error Bad Wand Sample File | Wand Sample File is corrupted, please delete the old file and map the room again. | buttons: Delete, Check Guide");
            // No server: three tries, then the internet message.
            run.Server.Dispose();
            run.Type("finish");
            run.Until("[popup] CONNECT TO THE INTERNET | An internet connection is required");
        }

        [Fact]
        public void A_custom_error_after_a_bad_calibration_popup_only_continues()
        {
            // With no server the wizard waits on the internet check, which leaves the popup free
            // to drive.
            using var run = new WizardRun(server: false);
            run.Type("next");
            run.Until("[panel] InitialInternetCheck");
            var popup = UnityEngine.Object.FindObjectOfType<UploadErrorComponent>();
            // A failed result makes the popup offer Delete and Check Guide.
            popup.DisplayCompleteCalibrationErrorMessage(new CalibrationResult { Status = "Failed", File = "mean" }, null, null);
            run.Until("buttons: Delete, Check Guide");
            // A custom error changes the buttons to Continue; Continue must close the popup
            // without moving the wizard off its page.
            popup.DisplayCustomError("Error", "Try again.");
            run.Until("[popup] Error | Try again. | buttons: Continue, Check Guide");
            run.Type("continue");
            run.Until("[popup] (gone)");
            Assert.Equal("InitialInternetCheck", run.Wizard.Panel);
        }

        [Fact]
        public void Messages_are_shown_one_at_a_time()
        {
            using var run = new WizardRun(server: false);
            var message = UnityEngine.Object.FindObjectOfType<MessageComponent>();
            // Two messages are queued in the same frame.
            message.MessageRecieved((int)MessageComponent.MessageTypes.SuccessCenterLine);
            message.MessageRecieved((int)MessageComponent.MessageTypes.SuccessGroundPlane);
            // After a second only the first is shown; Until then waits for the second to follow.
            run.Frames(1);
            Assert.Contains("[message] Success! Center line is set.", run.Shown);
            Assert.DoesNotContain(run.Shown, s => s.Contains("Ground Plane"));
            run.Until("[message] Success! Ground Plane is set.");
        }

        [Fact]
        public void A_panel_shown_again_fades_out_again()
        {
            // The panel is built outside any wizard run, so the engine is reset before and after.
            Engine.Reset();
            var panelObject = new GameObject();
            var canvas = panelObject.AddComponent<CanvasGroup>();
            var panel = panelObject.AddComponent<FadePanelComponent>();
            panel.FadeButton();
            // 60 engine steps let the fade run out.
            for (int i = 0; i < 60; i++) Engine.Step();
            // The panel is shown in two ways; after each, a fade must again bring alpha down to
            // zero or below.
            foreach (Action show in new Action[] { panel.InstantShow, () => panel.SetVisibility(true) })
            {
                show();
                for (int i = 0; i < 60; i++) Engine.Step();
                panel.FadeButton();
                for (int i = 0; i < 60; i++) Engine.Step();
                Assert.True(canvas.alpha <= 0);
            }
            Engine.Reset();
        }

        [Fact]
        public void Device_page_lists_again_after_a_failed_refresh_and_for_the_next_device()
        {
            GlobalVariablesManager.Instance._simulateDeviceButtons = true;
            // One simulated device for the first device page.
            GlobalVariablesManager.Instance._numberButtonsToShow = 1;
            try
            {
                using var run = new WizardRun(server: false);
                // The refresh on entering the page fails while its icon is missing; the next one lists.
                var icon = UnityEngine.Object.FindObjectOfType<RefreshAnimatorComponent>().gameObject;
                icon.SetActive(false);
                run.Type("next", "offline");
                run.Until("[panel] DeviceConnection");
                icon.SetActive(true);
                run.Type("refresh");
                run.Until("[devices] 1 Devices");
                // The next device's page takes its slots afresh from the pool: one for each device.
                run.Type("next-device");
                run.Until("[panel] MainMenu");
                // The count is raised to 4 before the next device's page, which must then make
                // four buttons.
                GlobalVariablesManager.Instance._numberButtonsToShow = 4;
                run.Type("next", "offline");
                run.Until("[devices] 4 Devices");
                // Exactly four button components exist, so no slot from the first device's page is
                // left over.
                Assert.Equal(4, UnityEngine.Object.FindObjectsOfType<DeviceButtonComponent>().Length);
            }
            finally
            {
                // Restores the shared defaults: simulation off, three buttons.
                GlobalVariablesManager.Instance._simulateDeviceButtons = false;
                GlobalVariablesManager.Instance._numberButtonsToShow = 3;
            }
        }

        [Fact]
        public void Loading_positions_again_draws_only_the_new_sets_after_the_drawn_ones()
        {
            using var run = new WizardRun(samples: "wand-samples.json");
            run.Connect();
            // Connect has already filled the facade's sample sets, which the test now reloads
            // directly.
            var facade = UnityEngine.Object.FindObjectOfType<CalibrationFacade>();
            facade.ResetZones();
            var sets = facade.GetWandSampleSets;
            // Keeps the sets from the fifth on, then cuts the list down to the first four.
            var later = sets.Skip(4).ToList();
            sets.RemoveRange(4, sets.Count - 4);
            // Draining the enumerator runs the loading coroutine to its end without any frames.
            for (var load = facade.LoadCalibrationPositions(); load.MoveNext();) { }
            sets.AddRange(later);
            // The second load comes after the rest are added back and must draw them as well, next
            // to the first four.
            for (var load = facade.LoadCalibrationPositions(); load.MoveNext();) { }
            var drawn = UnityEngine.Object.FindObjectsOfType<CalibrationPointComponent>().Select(p => p.transform.position).ToList();
            // A world point (X, Y, Z) in mm is drawn at (Z, -2900, X) in metres, so X 100, Z 50
            // appears at (0.05, -2.9, 0.1).
            Assert.All(sets.SelectMany(set => set.WorldPoints), p => Assert.Contains(new Vector3((float)p.Z, -2900, (float)p.X) * 0.001f, drawn));
        }

        [Fact]
        public void Wand_sample_file_is_saved_loaded_on_connect_deleted_and_reset()
        {
            string data, saved;
            using (var run = new WizardRun(samples: "wand-samples.json"))
            {
                // Keeps the data folder, so the second run can find this run's saved file.
                data = run.Data;
                run.Connect();
                run.Type("save");
                saved = Path.Combine(GlobalVariablesManager.GetCalibrationFolderPath(), "WandSamples20001.json");
                // Saving after Connect writes the six sets captured from wand-samples.json.
                Assert.Equal(6, JObject.Parse(File.ReadAllText(saved))["SampleSets"].Count());
            }
            // Reusing the data folder lets this run find the first run's saved file when it
            // connects.
            using (var run = new WizardRun(samples: "wand-samples.json", data: data))
            {
                run.Connect();
                saved = Path.Combine(GlobalVariablesManager.GetCalibrationFolderPath(), "WandSamples20001.json");
                run.Type("save");
                // The six sets loaded on connecting and the six captured since.
                Assert.Equal(12, JObject.Parse(File.ReadAllText(saved))["SampleSets"].Count());
                run.Type("delete");
                // delete removes the file from disk.
                Assert.False(File.Exists(saved));
                run.Type("reset");
                run.Until("[connected device] (gone)");
                // After reset disconnects the device, the file is on disk again.
                Assert.True(File.Exists(saved));
            }
        }

        [Fact]
        public void Room_fields_are_edited_on_the_numpad_and_saved()
        {
            // SiteConfig.json in the base directory is deleted first, so the assertion reads only
            // what this run saves.
            var siteConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiteConfig.json");
            File.Delete(siteConfig);
            using var run = new WizardRun();
            run.Map();
            run.Type("previous");
            run.Until("[panel] EnterRoomMeasurements");
            // Defaults in inches: 118.11 in is 3 m and 88.583 in is 2.25 m.
            run.Until("[room] Width 118.11 in, Height 88.583 in, Distance 118.11 in");
            run.Type("field 1");
            run.Until("[numpad] 88.583");
            // Six deletes clear the six characters of 88.583, then 100 is entered; mat yes
            // confirms before next.
            run.Type("del", "del", "del", "del", "del", "del", "1", "0", "0", "enter", "mat yes", "next");
            run.Until("[panel] SetCenterLine");
            var config = JObject.Parse(File.ReadAllText(siteConfig));
            // 100 in × 0.0254 = 2.54 m is saved as the screen height.
            Assert.Equal(2.54, (double)config["ScreenHeight_m"]);
        }

        [Fact]
        public void Panels_step_back_and_forth_and_quitting_stops_capture()
        {
            using var run = new WizardRun(samples: "wand-samples.json");
            // Connect has already stepped back once from mapping, so one 0x0230 is expected before
            // the quit.
            run.Connect();
            run.Type("next");
            run.Until("[panel] MapHittingArea");
            run.Type("quit");
            // Steps for up to 10 seconds until the device has received 0x0230 twice: once from
            // Connect and once from quitting during mapping.
            for (var end = DateTime.UtcNow.AddSeconds(10); run.Device.Received.Count(id => id == 0x0230) < 2 && DateTime.UtcNow < end;) run.Frames(0.1f);
            Assert.Equal(2, run.Device.Received.Count(id => id == 0x0230));
        }
    }
}
