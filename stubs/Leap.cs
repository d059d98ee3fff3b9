// Stand-in for Leap Motion (a hand-tracking device; not the real library): a controller whose
// connection the host switches on and off, raising its device events.
using System;
using UnityEngine;

namespace Leap
{
    public class DeviceEventArgs : EventArgs { }
    public class ConnectionLostEventArgs : EventArgs { }

    public class Controller
    {
        public bool IsConnected { get; private set; }
        public event EventHandler<DeviceEventArgs> Device;
        public event EventHandler<DeviceEventArgs> DeviceLost;
        public event EventHandler<ConnectionLostEventArgs> Disconnect;

        /// <summary>Host: the device is plugged in (Device) or unplugged (DeviceLost, then Disconnect).</summary>
        public void SetConnected(bool connected)
        {
            IsConnected = connected;
            if (connected)
            {
                if (Device != null) Device(this, new DeviceEventArgs());
                return;
            }
            if (DeviceLost != null) DeviceLost(this, new DeviceEventArgs());
            if (Disconnect != null) Disconnect(this, new ConnectionLostEventArgs());
        }
    }
}

namespace Leap.Unity
{
    public class LeapServiceProvider : MonoBehaviour
    {
        readonly Controller controller = new Controller();
        public Controller GetLeapController() { return controller; }
    }
}
