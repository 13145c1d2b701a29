// Stand-in: replaces the instrument maker's HID library. No USB or HID device can exist here, so
// it reaches the stand-in Instrument of this folder in place of a USB HID device.
using System;
using System.Runtime.InteropServices;

namespace Applent_HID
{
    public class ApplentHID
    {
        /// <summary>
        /// The window message that reports a device being plugged in or removed.
        /// </summary>
        public int WM_DEVICECHANGE = 0x0219;

        /// <summary>
        /// wParam of WM_DEVICECHANGE when a device has been plugged in.
        /// </summary>
        public int DBT_DEVICEARRIVAL = 0x8000;

        /// <summary>
        /// wParam of WM_DEVICECHANGE when a device has been removed.
        /// </summary>
        public int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        /// <summary>
        /// USB vendor id in hex.
        /// </summary>
        public string VID;

        /// <summary>
        /// USB product id in hex.
        /// </summary>
        public string PID;

        // The open instrument, and its count of plugs and unplugs when it was opened.
        private Instrument myInstrument;
        private int myChanges;

        private IntPtr _handle;
        /// <summary>
        /// The window that gets the device-change messages. Setting it registers the window with
        /// the stand-in port.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return _handle;
            }
            set
            {
                _handle = value;
                Instrument.Register(value);
            }
        }

        /// <summary>
        /// Opens the first plugged-in instrument whose VID and PID equal these. False when there is
        /// none.
        /// </summary>
        public bool FindTheHid()
        {
            myInstrument = Instrument.Find(VID, PID);
            if (myInstrument == null)
            {
                return false;
            }
            myChanges = myInstrument.Changes;
            return true;
        }

        /// <summary>
        /// Closes the open instrument.
        /// </summary>
        public void CloseApplentHID()
        {
            myInstrument = null;
        }

        /// <summary>
        /// Hands the command text to the open instrument.
        /// </summary>
        public void SendCMD(string cmd)
        {
            // The instrument answers a command with nothing, so the answer is dropped.
            GetData(cmd);
        }

        /// <summary>
        /// Hands the query text to the open instrument and returns its answer; "" when none is
        /// open or it has been unplugged since it was opened.
        /// </summary>
        public string GetData(string query)
        {
            if (myInstrument == null || myInstrument.Changes != myChanges)
            {
                return "";
            }
            return myInstrument.Receive(query);
        }

        /// <summary>
        /// True only when lParam of WM_DEVICECHANGE points to a DEV_BROADCAST_DEVICEINTERFACE
        /// whose name holds the VID and PID of this instance.
        /// </summary>
        public bool DeviceNameMatch(IntPtr lParam)
        {
            // dbcc_devicetype is at offset 4 and dbcc_name at offset 28.
            if (Marshal.ReadInt32(lParam, 4) != Instrument.DBT_DEVTYP_DEVICEINTERFACE)
            {
                return false;
            }
            string name = Marshal.PtrToStringUni(new IntPtr(lParam.ToInt64() + 28)).ToLower();
            return name.Contains(("vid_" + VID + "&pid_" + PID).ToLower());
        }
    }
}
