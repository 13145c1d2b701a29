/*
 * These xUnit tests pair an Instrument on the shared port with a ctlAT42X opened by the same VID
 * and PID. They check opening, closing, reads, writes, saving across a replug and ChangeState
 * events. Plug and Open are the helpers each test builds on. Each test uses its own PID, so an
 * instrument that another test left plugged in never matches.
 */
using System.Collections.Generic;
using Applent_HID;
using Xunit;

namespace ctlAT42XCommunication.Tests
{
    // Each test plugs in its own instrument under its own PID, since the stand-in port is shared.
    public class ctlAT42XTests
    {
        private static Instrument Plug(string pid)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values["idn"] = "Instrument " + pid;
            values["fetc"] = "1.234E+01";
            values["syst:sn"] = "SN" + pid;
            values["syst:prsc"] = "42";
            // The lowercase vid "1a2b" still matches "1A2B" from Open, because Find compares ids
            // ignoring case.
            Instrument instrument = new Instrument("1a2b", pid, values);
            instrument.Plug();
            return instrument;
        }

        private static ctlAT42X Open(string pid)
        {
            ctlAT42X ctl = new ctlAT42X();
            ctl.VID = "1A2B";
            ctl.PID = pid;
            // This fails the test at once when no plugged-in instrument with these ids is found.
            Assert.True(ctl.OpenDevice());
            return ctl;
        }

        [Fact]
        public void ConnectOpensOnlyAPluggedInInstrumentAndCloses()
        {
            Plug("0001");
            using (ctlAT42X ctl = Open("0001"))
            {
                Assert.Equal("attached", ctl.DeviceState);
                ctl.CloseDevice();
                // The test expects "" once the device is closed, even though the instrument is
                // still plugged in.
                Assert.Equal("", ctl.GetIDN());
            }
            using (ctlAT42X ctl = new ctlAT42X())
            {
                ctl.VID = "1A2B";
                // No instrument on the port has PID ffff, so opening must fail and the state must
                // read detached.
                ctl.PID = "ffff";
                Assert.False(ctl.OpenDevice());
                Assert.Equal("detached", ctl.DeviceState);
            }
        }

        [Fact]
        public void ReadAnswersTheInstrumentsValues()
        {
            Plug("0002");
            using (ctlAT42X ctl = Open("0002"))
            {
                Assert.Equal("Instrument 0002", ctl.GetIDN());
                Assert.Equal("1.234E+01", ctl.GetFetc());
                Assert.Equal("SN0002", ctl.GetSn());
                Assert.Equal("42", ctl.GetPrsc());
            }
        }

        [Fact]
        public void ConfigureReadsEachSettingBack()
        {
            Plug("0003");
            using (ctlAT42X ctl = Open("0003"))
            {
                ctl.SetModel("M1");
                ctl.SetRate("2");
                ctl.SetKeyLock("ON");
                ctl.SetBeep("OFF");
                ctl.SetUnit("kg");
                ctl.SetChan("3");
                ctl.SetHigh("9.5");
                ctl.SetLow("0.5");
                Assert.Equal("M1", ctl.GetDispModel());
                Assert.Equal("2", ctl.GetRate());
                Assert.Equal("ON", ctl.GetKeyLock());
                Assert.Equal("OFF", ctl.GetBeep());
                Assert.Equal("kg", ctl.GetUnit());
                Assert.Equal("3", ctl.GetChan());
                Assert.Equal("9.5", ctl.GetHigh());
                Assert.Equal("0.5", ctl.GetLow());
            }
        }

        [Fact]
        public void SaveKeepsSettingsThroughAReplug()
        {
            Instrument instrument = Plug("0004");
            using (ctlAT42X ctl = Open("0004"))
            {
                ctl.SetRate("3");
                ctl.SetSave();
                // Beep is set after the save, so the replug discards it. Beep is not among Plug's
                // starting values, so its query afterwards is expected to answer "".
                ctl.SetBeep("ON");
                instrument.Unplug();
                instrument.Plug();
                // Rate 3 is expected after reopening because it was set before SetSave, while beep
                // was set after it.
                Assert.True(ctl.OpenDevice());
                Assert.Equal("3", ctl.GetRate());
                Assert.Equal("", ctl.GetBeep());
            }
        }

        [Fact]
        public void ChangeStateReportsPlugAndUnplugOfThisInstrumentOnly()
        {
            Instrument instrument = Plug("0005");
            using (ctlAT42X ctl = Open("0005"))
            {
                List<string> states = new List<string>();
                ctl.ChangeState += delegate(object sender, AT42XStateChangeEventArgs e)
                {
                    states.Add(e.State);
                };
                // Instrument delivers device changes synchronously by calling WndProc, so states
                // is checked straight after Unplug returns.
                instrument.Unplug();
                Assert.Equal(new string[] { "detached" }, states);
                Assert.Equal("", ctl.GetIDN());
                instrument.Plug();
                Assert.Equal(new string[] { "detached", "attached" }, states);
                Assert.Equal("Instrument 0005", ctl.GetIDN());
                // The new device name holds pid_0006 rather than pid_0005, so this controller's
                // count must stay at two.
                Plug("0006");
                Assert.Equal(2, states.Count);
            }
        }
    }
}
