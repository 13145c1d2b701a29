// Stand-in: the instrument on the USB port. Plug and Unplug put it on and take it off a stand-in
// port that ApplentHID searches, and send the registered windows the WM_DEVICECHANGE message that
// Windows would send.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Applent_HID
{
    public class Instrument
    {
        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        // The HID device interface class, as Windows names it.
        private static readonly Guid HidClassGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");

        // Holds the message numbers that ApplentHID names.
        private static readonly ApplentHID messages = new ApplentHID();

        // The instruments plugged into the stand-in port, and the windows that ApplentHID registered.
        private static List<Instrument> port = new List<Instrument>();
        private static List<IntPtr> windows = new List<IntPtr>();

        private string _vid;
        private string _pid;
        private Dictionary<string, string> savedValues;
        private Dictionary<string, string> values;

        /// <summary>
        /// How many times it has been plugged in or out.
        /// </summary>
        internal int Changes;

        /// <summary>
        /// An instrument with its USB ids in hex, and its starting values keyed by command header
        /// without "?", for example "idn" or "syst:sn".
        /// </summary>
        public Instrument(string vid, string pid, IDictionary<string, string> values)
        {
            _vid = vid;
            _pid = pid;
            savedValues = new Dictionary<string, string>(values);
        }

        /// <summary>
        /// Plugs it in, starting from the values last saved.
        /// </summary>
        public void Plug()
        {
            values = new Dictionary<string, string>(savedValues);
            port.Add(this);
            Changes++;
            Broadcast(messages.DBT_DEVICEARRIVAL);
        }

        /// <summary>
        /// Unplugs it. Values set and not saved are lost.
        /// </summary>
        public void Unplug()
        {
            port.Remove(this);
            Changes++;
            Broadcast(messages.DBT_DEVICEREMOVECOMPLETE);
        }

        internal static Instrument Find(string vid, string pid)
        {
            foreach (Instrument instrument in port)
            {
                if (string.Equals(instrument._vid, vid, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(instrument._pid, pid, StringComparison.OrdinalIgnoreCase))
                {
                    return instrument;
                }
            }
            return null;
        }

        internal static void Register(IntPtr window)
        {
            if (!windows.Contains(window))
            {
                windows.Add(window);
            }
        }

        /// <summary>
        /// "name value" stores value under name, "syst:save" keeps the current values, and "name?"
        /// asks for the value of name. Only a query has an answer.
        /// </summary>
        internal string Receive(string text)
        {
            int space = text.IndexOf(' ');
            if (space >= 0)
            {
                values[text.Substring(0, space)] = text.Substring(space + 1);
                return "";
            }
            if (text == "syst:save")
            {
                savedValues = new Dictionary<string, string>(values);
                return "";
            }
            if (!text.EndsWith("?"))
            {
                return "";
            }
            text = text.Substring(0, text.Length - 1);
            string value;
            if (values.TryGetValue(text, out value))
            {
                return value;
            }
            return "";
        }

        // Sends WM_DEVICECHANGE with a DEV_BROADCAST_DEVICEINTERFACE naming this instrument to each
        // registered window that still exists. Mono has no PostMessage, so WndProc is called by
        // reflection, at once and on this thread.
        private void Broadcast(int wParam)
        {
            string name = @"\\?\HID#VID_" + _vid.ToUpper() + "&PID_" + _pid.ToUpper() + "#6&1&0&0000#{" + HidClassGuid + "}";
            byte[] nameBytes = Encoding.Unicode.GetBytes(name + "\0");
            int size = 28 + nameBytes.Length;
            IntPtr lParam = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.WriteInt32(lParam, 0, size);
                Marshal.WriteInt32(lParam, 4, DBT_DEVTYP_DEVICEINTERFACE);
                Marshal.WriteInt32(lParam, 8, 0);
                Marshal.Copy(HidClassGuid.ToByteArray(), 0, new IntPtr(lParam.ToInt64() + 12), 16);
                Marshal.Copy(nameBytes, 0, new IntPtr(lParam.ToInt64() + 28), nameBytes.Length);
                MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (IntPtr window in windows.ToArray())
                {
                    Control control = Control.FromHandle(window);
                    if (control != null)
                    {
                        Message m = Message.Create(window, messages.WM_DEVICECHANGE, new IntPtr(wParam), lParam);
                        wndProc.Invoke(control, new object[] { m });
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(lParam);
            }
        }
    }
}
