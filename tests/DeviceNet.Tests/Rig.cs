using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CydeRel;
using DeviceNet.Devices;
using Device = DeviceStandIn.Device;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceNet.Tests
{
    /// <summary>The controller's own scene wiring (Awake, Start, OnDestroy) is left out; its device state is kept.</summary>
    public class BareCalibrationController : CalibrationController
    {
        private void Awake() { }
        private void Start() { }
        private void OnDestroy() { }
    }

    /// <summary>
    /// A scene with the dispatcher, locator and controller, a stand-in device on 127.0.0.1, and a
    /// CalibrationSystem over a DeviceManager whose discovery is pointed at 127.0.0.1.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public const string Serial = "20001";
        public readonly Device Device;
        public readonly CalibrationSystem System;
        public readonly BareCalibrationController Controller;

        public Rig(bool falcon, string firmware = "1.7.0.0")
        {
            Device = new Device(falcon, Serial, "wand-samples.json") { Firmware = firmware };
            Engine.Reset();
            new GameObject().AddComponent<UnityMainThreadDispatcher>();
            var locator = new GameObject().AddComponent<Locator>();
            Controller = new GameObject().AddComponent<BareCalibrationController>();
            Engine.Step();
            var manager = new DeviceManager(new NetDeviceFinder(IPAddress.Loopback, new IPEndPoint(IPAddress.Loopback, 0)));
            System = new CalibrationSystem(manager, locator);

            bool displayed = false;
            CalibrationMediator.OnDisplayDevices = () => displayed = true;
            Task.Run(System.RefreshDevicesCommand);
            Until(() => displayed);
        }

        /// <summary>Steps frames until the condition holds.</summary>
        public static void Until(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException();
                Engine.Step();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The manager is left undisposed, as the wizard leaves it: disposing its finder throws
        /// (see the report).
        /// </summary>
        public void Dispose()
        {
            Device.Dispose();
            System.ResetDeviceManager();
            Engine.Reset();
        }
    }
}
