/*
 * Wraps a USB HID instrument in a WinForms user control. Host code sets VID and PID, calls
 * OpenDevice, then uses the Get and Set methods; each builds a text command, either a query ending
 * in "?" or a keyword plus an argument, and passes it to one shared ApplentHID instance. The
 * control's window handle is handed to that instance on open. The control's message loop watches
 * device-change notifications to keep DeviceState current and to raise ChangeState when the
 * matching device arrives or is removed. Disposing the control closes the HID connection.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using Applent_HID;
using System.Threading;


namespace ctlAT42XCommunication
{
    public class ctlAT42X : UserControl
    {
        /// <summary>
        /// Single HID connection owned by this control; the command methods, WndProc and Dispose
        /// all go through it, so they act on the same device.
        /// </summary>
        private ApplentHID myApplentHID = new ApplentHID();

        public delegate void ChangeStateEventHandle(object sender, AT42XStateChangeEventArgs e);
        /// <summary>
        /// Raised only from WndProc, carrying "attached" or "detached", on the thread that runs
        /// this control's message loop.
        /// </summary>
        public event ChangeStateEventHandle ChangeState;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lbTitle;

        public ctlAT42X()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 获取或设置Device的VID
        /// </summary>
        public string VID
        {
            get
            {
                return myApplentHID.VID;
            }
            set
            {
                myApplentHID.VID = value;
            }
        }

        /// <summary>
        /// 获取或设置Device的PID
        /// </summary>
        public string PID
        {
            get
            {
                return myApplentHID.PID;
            }
            set
            {
                myApplentHID.PID = value;
            }
        }

        // 设备状态
        private string _devicestate;
        /// <summary>
        /// Holds "attached" or "detached" once OpenDevice has run or a matching device-change
        /// message has arrived; before either of these it is null.
        /// </summary>
        public string DeviceState
        {
            get
            {
                return _devicestate;
            }
        }

        /// <summary>
        /// 打开设备
        /// </summary>
        public bool OpenDevice()
        {
            // Reading Control.Handle creates the window if it does not exist yet, so the HID
            // object gets a valid handle even if the control has never been shown.
            myApplentHID.Handle = Handle;
            // OpenDevice updates DeviceState but does not raise ChangeState, so subscribers learn
            // about this first result only from the return value.
            if (myApplentHID.FindTheHid())
            {
                _devicestate = "attached";
                return true;
            }
            else
            {
                _devicestate = "detached";
                return false;
            }
        }

        /// <summary>
        /// 关闭设备
        /// </summary>
        public void CloseDevice()
        {
            myApplentHID.CloseApplentHID();
        }

        /// <summary>
        /// GetIDN
        /// </summary>
        public string GetIDN()
        {
            return myApplentHID.GetData("idn?");
        }

        /// <summary>
        /// fetc?
        /// </summary>
        public string GetFetc()
        {
            return myApplentHID.GetData("fetc?");
        }

        /// <summary>
        /// 锁定设备型号，选型码
        /// </summary>
        public void SetModel(string Model)
        {
            // The argument is appended after one space without any checking, e.g. SetModel("A")
            // sends "model A"; the other Set methods follow the same pattern.
            myApplentHID.SendCMD("model " + Model);
        }

        /// <summary>
        /// Model?
        /// </summary>
        public string GetDispModel()
        {
            return myApplentHID.GetData("model?");
        }

        /// <summary>
        /// 锁定数据刷新频率
        /// </summary>
        public void SetRate(string Rate)
        {
            myApplentHID.SendCMD("rate " + Rate);
        }

        /// <summary>
        /// Rate?
        /// </summary>
        public string GetRate()
        {
            return myApplentHID.GetData("rate?");
        }

        /// <summary>
        /// 按键锁定
        /// </summary>
        public void SetKeyLock(string KeyLock)
        {
            myApplentHID.SendCMD("syst:keyl " + KeyLock);
        }

        /// <summary>
        /// Key-Lock?
        /// </summary>
        public string GetKeyLock()
        {
            return myApplentHID.GetData("syst:keyl?");
        }

        /// <summary>
        /// 蜂鸣器报警
        /// </summary>
        public void SetBeep(string Beep)
        {
            myApplentHID.SendCMD("beep " + Beep);
        }

        /// <summary>
        /// Beep?
        /// </summary>
        public string GetBeep()
        {
            return myApplentHID.GetData("beep?");
        }

        /// <summary>
        /// 设置单位
        /// </summary>
        public void SetUnit(string Unit)
        {
            myApplentHID.SendCMD("unit " + Unit);
        }

        /// <summary>
        /// Unit?
        /// </summary>
        public string GetUnit()
        {
            return myApplentHID.GetData("unit?");
        }

        /// <summary>
        /// 量程设置
        /// </summary>
        public void SetChan(string Chan)
        {
            myApplentHID.SendCMD("chanon " + Chan);
        }

        /// <summary>
        /// 取当前用的哪个量程
        /// </summary>
        public string GetChan()
        {
            return myApplentHID.GetData("chanon?");
        }

        /// <summary>
        /// 上限
        /// </summary>
        public void SetHigh(string High)
        {
            myApplentHID.SendCMD("high " + High);
        }

        /// <summary>
        /// high?
        /// </summary>
        public string GetHigh()
        {
            return myApplentHID.GetData("high?");
        }

        /// <summary>
        /// 下限
        /// </summary>
        public void SetLow(string Low)
        {
            myApplentHID.SendCMD("low " + Low);
        }

        /// <summary>
        /// low?
        /// </summary>
        public string GetLow()
        {
            return myApplentHID.GetData("low?");
        }

        /// <summary>
        /// syst:save
        /// </summary>
        public void SetSave()
        {
            // Unlike the other Set methods, this sends a fixed command with no argument.
            myApplentHID.SendCMD("syst:save");
        }

        /// <summary>
        /// sn?
        /// </summary>
        public string GetSn()
        {
            return myApplentHID.GetData("syst:sn?");
        }

        /// <summary>
        /// prsc?
        /// </summary>
        public string GetPrsc()
        {
            return myApplentHID.GetData("syst:prsc?");
        }

        /// <summary>
        /// Only WM_DEVICECHANGE messages are inspected here. On arrival of a matching device,
        /// FindTheHid runs again and its result decides the new state. On removal of a matching
        /// device, the state becomes "detached" and ChangeState fires. In both cases a subscriber
        /// is notified.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try
            {
                if (m.Msg == myApplentHID.WM_DEVICECHANGE)
                {
                    if (m.WParam.ToInt32() == myApplentHID.DBT_DEVICEARRIVAL)
                    {
                        // Matching the device name from LParam keeps other devices being plugged
                        // in or removed from changing this control's state.
                        if (myApplentHID.DeviceNameMatch(m.LParam))
                        {
                            if (myApplentHID.FindTheHid())
                            {
                                // 打开成功
                                _devicestate = "attached";
                                if (ChangeState != null)
                                {
                                    ChangeState(this, new AT42XStateChangeEventArgs(_devicestate));
                                }
                            }
                            else
                            {
                                // 打开失败
                                _devicestate = "detached";
                                if (ChangeState != null)
                                {
                                    ChangeState(this, new AT42XStateChangeEventArgs(_devicestate));
                                }
                            }
                        }
                    }
                    else if (m.WParam.ToInt32() == myApplentHID.DBT_DEVICEREMOVECOMPLETE)
                    {
                        if (myApplentHID.DeviceNameMatch(m.LParam))
                        {
                            _devicestate = "detached";
                            if (ChangeState != null)
                            {
                                ChangeState(this, new AT42XStateChangeEventArgs(_devicestate));
                            }
                        }
                    }
                }
                // Every message, handled above or not, still reaches the base window procedure
                // after the state update, so normal control behaviour is kept.
                base.WndProc(ref m);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The HID connection is closed only when disposing is true, that is on an explicit Dispose
        /// call or disposal by the parent, and not during finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                myApplentHID.CloseApplentHID();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: one bold "AT42X" label on a light green panel with a 3D border. The
        /// last line hides the control, so on a form it shows nothing while still providing a
        /// window handle and a message loop.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lbTitle
            // 
            this.lbTitle.AutoSize = true;
            this.lbTitle.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold);
            this.lbTitle.Location = new System.Drawing.Point(6, 14);
            this.lbTitle.Name = "lbTitle";
            this.lbTitle.Size = new System.Drawing.Size(53, 16);
            this.lbTitle.TabIndex = 0;
            this.lbTitle.Text = "AT42X";
            // 
            // ctlAT42X
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Controls.Add(this.lbTitle);
            this.Name = "ctlAT42X";
            this.Size = new System.Drawing.Size(58, 42);
            this.ResumeLayout(false);
            this.PerformLayout();
            this.Visible = false;
        }
    }

    class CommonCode
    {
        public CommonCode()
        {
        }
    }

    // Class to report the device state to the main form.
    public class AT42XStateChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Set from the constructor with the same string as DeviceState at the moment the event is
        /// raised.
        /// </summary>
        private string _state;

        public AT42XStateChangeEventArgs(string State)
        {
            _state = State;
        }

        /// <summary>
        /// The setter lets a handler overwrite the value; this changes only this event object, not
        /// the control's DeviceState.
        /// </summary>
        public string State
        {
            set
            {
                _state = value;
            }
            get
            {
                return _state;
            }
        }
    }
}
