/*
 * Plugs in an instrument with preset answers, then opens it through a ctlAT42X by matching VID and
 * PID and prints its identity and readings. It then writes four settings, calls SetSave and reads
 * the settings back. Finally it unplugs and replugs the instrument and reads rate and unit again,
 * so the output shows what lasted through the replug. The ChangeState handler prints each state
 * the controller reports along the way.
 */
using System;
using System.Collections.Generic;
using Applent_HID;
using ctlAT42XCommunication;

namespace Example
{
    /// <summary>
    /// A host program that drives the stand-in instrument through a hidden ctlAT42X.
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main()
        {
            // Keys are query headers without the question mark: the instrument answers "name?"
            // from this table, and answers "" for any name it lacks.
            Dictionary<string, string> values = new Dictionary<string, string>();
            values["idn"] = "Stand-in instrument,V1.0";
            values["fetc"] = "+1.2345E+01";
            values["syst:sn"] = "SN000123";
            values["syst:prsc"] = "7";
            Instrument instrument = new Instrument("1A2B", "3C4D", values);
            instrument.Plug();

            ctlAT42X ctl = new ctlAT42X();
            ctl.VID = "1A2B";
            ctl.PID = "3C4D";
            ctl.ChangeState += new ctlAT42X.ChangeStateEventHandle(ctl_ChangeState);
            Console.WriteLine("OpenDevice: " + ctl.OpenDevice() + ", DeviceState: " + ctl.DeviceState);
            Console.WriteLine("IDN: " + ctl.GetIDN());
            Console.WriteLine("SN: " + ctl.GetSn());
            Console.WriteLine("FETC: " + ctl.GetFetc());
            Console.WriteLine("PRSC: " + ctl.GetPrsc());

            ctl.SetRate("2");
            ctl.SetUnit("kg");
            ctl.SetHigh("10.0");
            ctl.SetLow("1.0");
            ctl.SetSave();
            Console.WriteLine("Rate: " + ctl.GetRate() + ", Unit: " + ctl.GetUnit() + ", High: " + ctl.GetHigh() + ", Low: " + ctl.GetLow());

            instrument.Unplug();
            instrument.Plug();
            Console.WriteLine("After replug, Rate: " + ctl.GetRate() + ", Unit: " + ctl.GetUnit());
            ctl.CloseDevice();
        }

        static void ctl_ChangeState(object sender, AT42XStateChangeEventArgs e)
        {
            Console.WriteLine("ChangeState: " + e.State);
        }
    }
}
