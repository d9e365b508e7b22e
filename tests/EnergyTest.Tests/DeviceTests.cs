/*
 * Drives Form1 against a FakeDevice over the loopback TCP link. Each test clicks buttons or sets
 * text boxes on the UI thread, takes the 10-byte frames the program sends with d.Next, and feeds
 * replies or raw data with d.Send. It then asserts on controls, ini entries and data tables. Run
 * gives every test a fresh device and form and disposes both. The helpers at the end build frames,
 * slice four bytes out of one, and read or write control text through FormHost.Ui.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;
using _DatabaseEx;

namespace EnergyTest.Tests
{
    /// <summary>The device link through Form1; FakeDevice (d) plays the device.</summary>
    public class DeviceTests
    {
        [Fact]
        public void ConnectAsksTheModeShowsTheReplyAndDisconnectSaysSo()
        {
            Run((d, h) =>
            {
                // Form1 sends a 0x0C frame on its own once connected; the reply is only sent after
                // it arrives.
                Assert.NotNull(d.Next(0x0C));
                // mode 3, template 7, threshold 8, sample cycle 0x01 0x2C = 300
                d.Send(F(0x0C, 0, 3, 7, 8, 0x01, 0x2C));
                Shows(h, "label_WorkMode", "示波器模式");
                Assert.True(h.Ui(() => h.Get<RadioButton>("radioButton1").Checked && h.Get<TextBox>("textBox11").Visible));
                // Both threshold boxes show the single threshold byte.
                Assert.Equal("模板号：7|8|8|300", string.Join("|", new[] { "label_CurrentTip", "textBox_High", "textBox_Low", "textBox_SampleInterval" }.Select(c => T(h, c))));
                Assert.Contains("已连接", T(h, "richTextBox_Recv"));

                // Clicking btn_connect while connected disconnects, and the port typed before it
                // is saved to the ini.
                Set(h, "tbx_Port", "8123");
                h.Click("btn_connect");
                Assert.Equal("连接", T(h, "btn_connect"));
                Assert.Equal("断开连接！", T(h, "toolStripStatusLabel8"));
                Assert.Equal("8123", FormHost.Ini("端口", "端口号"));
            });
        }

        [Fact]
        public void NothingConnectedMakesEverySendFail()
        {
            using (FormHost h = FormHost.Start())
            {
                Assert.Equal("连接", T(h, "btn_connect"));
                // Stopping timer3 and clearing Shown leaves only boxes raised by the calls below
                // to match.
                h.Ui(() => h.Get<Timer>("timer3").Enabled = false);
                lock (h.Shown) h.Shown.Clear();
                Assert.False(h.Ui(() => h.Form.SendHexData() || h.Form.SendData("x")));
                h.Click("button10");
                Assert.True(h.WasShown("发送失败"));
                // closing disconnects a client that never connected
                h.Call("Form1_FormClosing", null, null);
            }
        }

        [Fact]
        public void WorkModeIsSetByTheRadioButtonsAndSteppedByButton6()
        {
            Run((d, h) =>
            {
                // Radios and codes pair by index: selecting radios[i] and pressing button1 sends a
                // 0x01 frame with codes[i] in byte 5 and sets CurWorkMode to (i+1) mod 4. Only
                // radioButton1, code 0x11, shows chart area 1.
                string[] radios = { "radioButton_ACheck", "radioButton_UnMonitor", "radioButton1", "radioButton_Normal" };
                int[] codes = { 0x01, 0x10, 0x11, 0x00 };
                for (int i = 0; i < 4; i++)
                {
                    h.Ui(() => h.Get<RadioButton>(radios[i]).Checked = true);
                    h.Click("button1");
                    Assert.Equal(codes[i], d.Next(0x01)[5]);
                    Assert.Equal((Form1.WorkModel)((i + 1) % 4), h.Ui(() => h.Form.CurWorkMode));
                    Assert.Equal(i == 2, h.Ui(() => h.Get<Chart>("chart1").ChartAreas[1].Visible));
                }
                d.Send(F(0x01));
                Shows(h, "toolStripStatusLabel4", "工作模式设定成功");

                // 监测 → 示教 → 不监测 → 示波器 → 监测
                for (int i = 0; i < 4; i++)
                {
                    // The loop above left CurWorkMode at 0, so button6 from mode k sends codes[k]
                    // and moves to k+1, back to 0 after four presses.
                    h.Click("button6");
                    Assert.Equal(codes[i], d.Next(0x01)[5]);
                    Assert.Equal((Form1.WorkModel)((i + 1) % 4), h.Ui(() => h.Form.CurWorkMode));
                }
            });
        }

        [Fact]
        public void AlarmSampleIntervalAnd04AreSentAndAcknowledged()
        {
            Run((d, h) =>
            {
                h.Click("button3");
                Assert.Equal(1, d.Next(0x02)[2]);
                d.Send(F(0x02));
                Shows(h, "toolStripStatusLabel4", "报警清除成功");
                PictureBox okng = h.Get<PictureBox>("pictureBox_OKNG");
                // Setting another image first makes the reset to InitialImage by the 0x00 frame
                // visible.
                h.Ui(() => okng.BackgroundImage = new Bitmap(2, 2));
                d.Send(F(0x00));
                Assert.True(h.WaitFor(() => okng.BackgroundImage == okng.InitialImage));

                // A negative interval is corrected to 1 in the box and sent as 00 00 00 01 in
                // bytes 2–5; 1000 is 0x3E8, hence 00 00 03 E8.
                Set(h, "textBox_SampleInterval", "-5");
                h.Click("button4");
                Assert.Equal("1", T(h, "textBox_SampleInterval"));
                Assert.Equal(new byte[] { 0, 0, 0, 1 }, Four(d.Next(0x03), 2));
                Set(h, "textBox_SampleInterval", "1000");
                h.Click("button4");
                Assert.Equal(new byte[] { 0, 0, 3, 0xE8 }, Four(d.Next(0x03), 2));
                d.Send(F(0x03));
                Shows(h, "toolStripStatusLabel4", "采样间隔设定成功");

                h.Click("button2");
                Assert.Equal(1, d.Next(0x04)[2]);

                // a frame the program cannot read is logged as a bad packet
                Set(h, "textBox_PollingInterval", "x");
                // The polling interval box holds "x" when this 0x12 frame arrives.
                d.Send(F(0x12, 1, 0, 0, 10, 0, 0, 0, 100));
                Assert.True(h.WaitFor(() => T(h, "richTextBox_Recv").Contains("异常数据包")));
            });
        }

        [Fact]
        public void VersionCounterClearAndPollingInterval()
        {
            Run((d, h) =>
            {
                h.Click("button10");
                Assert.NotNull(d.Next(0x0D));
                // The version shown comes from byte 3 of the reply.
                d.Send(F(0x0D, 0, 7));
                Shows(h, "textBox_Version", "7");

                // The first confirmation is answered Cancel, so no 0x06 frame may come within 500
                // ms; the second gets the default OK and sends one with byte 2 set to 1.
                h.Answers.Enqueue(DialogResult.Cancel);
                h.Click("button8");
                Assert.Null(d.Next(0x06, 500));
                h.Click("button8");
                Assert.Equal(1, d.Next(0x06)[2]);

                Set(h, "textBox_PollingInterval", "300");
                h.Click("button_Research");
                Assert.Equal("300", FormHost.Ini("查询", "间隔"));
                // 300 is 0x012C, so the last two of the four bytes are 01 2C.
                Assert.Equal(new byte[] { 1, 0, 1, 0x2C }, Four(d.Next(0x20), 2));
            });
        }

        [Fact]
        public void StatusAndProductionArePolledAndScopeDataIsRequestedOnlyWhileRunning()
        {
            Run((d, h) =>
            {
                // timer3 sends these without a click; byte 3 of a 0x07 reply, 1 or 0, picks
                // between two state texts.
                Assert.NotNull(d.Next(0x07));
                Assert.NotNull(d.Next(0x0A));
                d.Send(F(0x07, 0, 1));
                Shows(h, "textBox_State", "检测中");
                d.Send(F(0x07, 0, 0));
                Shows(h, "textBox_State", "检测完成");
                // NG 0x0102 = 258, production 0x0190 = 400: (400-258)/400
                d.Send(F(0x0A, 0, 0, 1, 2, 0, 0, 0x01, 0x90));
                Shows(h, "textBox_ProductionCnt", "400");
                Assert.Equal("35.5", T(h, "textBox_Yield"));

                // While stopped this header gets no 0x12 request within a second; after button5
                // turns green the same header is answered with one.
                byte[] header = F(0x12, 1, 0, 0, 20, 0, 0, 0, 100);
                d.Send(header);
                Assert.Null(d.Next(0x12, 1000));
                h.Click("button5");
                Assert.Equal(Color.LimeGreen, h.Ui(() => h.Get<Button>("button5").BackColor));
                d.Send(header);
                Assert.NotNull(d.Next(0x12));
                h.Click("button5");
                Assert.Equal(Color.White, h.Ui(() => h.Get<Button>("button5").BackColor));
                Assert.False(h.Ui(() => h.Get<Timer>("timer3").Enabled));
                // polling stops while idle and resumes with the next start
                System.Threading.Thread.Sleep(200);
                // The pause before clearing lets frames already in flight arrive, so the 1.5 s
                // silence covers only what follows stopping.
                d.Clear();
                Assert.Null(d.Next(0x07, 1500));
                h.Click("button5");
                Assert.NotNull(d.Next(0x07));
            });
        }

        [Fact]
        public void TeachModeReadingReplacesTheTemplate()
        {
            Run((d, h) =>
            {
                // Each 0x10 weld for template 2 must leave exactly one matching row and write its
                // first energy to the ini, so the second weld replaces the first.
                foreach (double e in new double[] { 100, 110 })
                {
                    d.Weld(0x10, 2, e, 200.5);
                    Assert.True(h.WaitFor(() => Template(h.Get<DataBaseEx>("dataBaseEx_Mod").Data, e, 200.5).Length == 1));
                    Assert.Equal(e.ToString(), FormHost.Ini("模板2", "焊点能量[1]"));
                }
                Assert.Equal("200.5", FormHost.Ini("模板2", "焊点能量[2]"));
                Assert.Equal("2", FormHost.Ini("模板2", "出光点数"));
            });
        }

        [Fact]
        public void SampleReadingIsScoredStoredCorrectedAndCharted()
        {
            Run((d, h) =>
            {
                // template 2 trained as 100 and 200; its correction for point 1 is 104 - 100
                d.Weld(0x10, 2, 100, 200);
                DataTable models = null;
                Assert.True(h.WaitFor(() => Template(models = h.Get<DataTable>("m_models"), 100, 200).Length == 1));
                h.Ui(() =>
                {
                    // The correction table at the same index as the template's row in m_models is
                    // set so point 1 is corrected by 104 - 100.
                    DataTable c = h.Form.Corrections.Models[models.Rows.IndexOf(Template(models, 100, 200)[0])];
                    c.Rows[0][0] = "100";
                    c.Rows[1][0] = "104";
                });
                // NG 5 of production 100 gives the 95% yield and capacity 100 checked later.
                d.Send(F(0x0A, 0, 0, 0, 5, 0, 0, 0, 100));

                h.Click("button5");
                DataBaseEx data = h.Get<DataBaseEx>("dataBaseEx_Data"), alarm = h.Get<DataBaseEx>("dataBaseEx_Alarm");
                // Counts taken before the weld let the waits look for exactly one new data row and
                // one new alarm row.
                int n = h.Ui(() => data.Data.Rows.Count), m = h.Ui(() => alarm.Data.Rows.Count);
                d.Weld(0x11, 2, 102, 230);
                Assert.True(h.WaitFor(() => data.Data.Rows.Count == n + 1 && alarm.Data.Rows.Count == m + 1));
                // 230 against 200 is 15 % out of the 5 % band
                Assert.Equal(new object[] { 230.0, 15.0 }, h.Ui(() => new[] { data.Data.Rows[0]["焊点能量2"], data.Data.Rows[0]["能量波动2"] }));
                Assert.Equal("00:00:01", T(h, "textBox_CT"));

                // the chart gets the corrected reading: deviation, band and measured points
                Chart chart1 = h.Get<Chart>("chart1");
                Assert.True(h.WaitFor(() => chart1.Series[1].Points.Count == 2 && chart1.Series[3].Points.Count == 2));
                // 102 corrected by +4 is 106, 6 % above 100; 230 is 15 % above 200.
                Assert.Equal(new double[] { 6, 15 }, Ys(h, chart1, 3));
                Assert.Equal(new double[] { 106, 230 }, Ys(h, chart1, 1));
                // Series 0 holds a low and high Y per point, ±5 % of the template: 95–105 and
                // 190–210.
                Assert.Equal(new double[] { 95, 105, 190, 210 }, h.Ui(() => chart1.Series[0].Points.SelectMany(p => p.YValues).ToArray()));
                // The energy-range view shows band and readings and hides the deviation series.
                h.Ui(() => h.Get<RadioButton>("radioButton_EnergyRange").Checked = true);
                Assert.True(h.Ui(() => chart1.Series[0].Enabled && chart1.Series[1].Enabled && !chart1.Series[3].Enabled));
                Shows(h, "label_Capacity", "100");
                Assert.Equal("95%", T(h, "label_Yield"));

                // a packet that fails on a bad template value does not hold up the next one
                MyConfig.WritePrivateProfileString("模板2", "焊点能量[2]", "x", FormHost.IniPath);
                // This weld is scored while the template's second energy reads "x".
                d.Weld(0x11, 2, 90, 150);
                Assert.True(h.WaitFor(() => T(h, "richTextBox_Recv").Contains("异常数据包")));
                MyConfig.WritePrivateProfileString("模板2", "焊点能量[2]", "200", FormHost.IniPath);
                // and a status reply between the request and the payload is no reading
                d.Weld(0x11, 2, F(0x07, 0, 1), 101, 205);
                // 101 as first energy shows the status frame in between was not read as energy;
                // 205 against 200 is 2.5 %.
                Assert.True(h.WaitFor(() => data.Data.Rows.Count == n + 2 && data.Data.Rows[0]["焊点能量1"].Equals(101.0)));
                Assert.Equal(new object[] { 205.0, 2.5 }, h.Ui(() => new[] { data.Data.Rows[0]["焊点能量2"], data.Data.Rows[0]["能量波动2"] }));
            });
        }

        [Fact]
        public void ScopeTraceIsGatheredAcrossChunksAndPlotted()
        {
            Run((d, h) =>
            {
                // Scope data is only requested while running, so the test starts first.
                h.Click("button5");
                // 300 points, amplitude 12345 / polling interval 100
                d.Send(F(0x12, 1, 4, 0x01, 0x2C, 0, 0, 0x30, 0x39));
                Assert.NotNull(d.Next(0x12));
                // 12345 is shown divided by 100 with three decimals.
                Assert.Equal("123.450", T(h, "textBox11"));
                // Bytes run 0–199 then 0–99, so misplaced chunks would show in the Y values.
                byte[] wave = Enumerable.Range(0, 300).Select(i => (byte)(i % 200)).ToArray();
                Chart chart1 = h.Get<Chart>("chart1");
                // These 100 bytes are dropped by the frame that follows; a later 200 leaves the
                // chart empty and the last 100 complete 300 points.
                d.Send(wave.Take(100).ToArray());
                // a 10-byte chunk is a command even in the middle of a trace, and starts it over
                d.Send(F(0x0D, 0, 9));
                Shows(h, "textBox_Version", "9");
                d.Send(wave.Take(200).ToArray());
                Assert.Equal(0, h.Ui(() => chart1.Series[2].Points.Count));
                d.Send(wave.Skip(200).ToArray());
                Assert.True(h.WaitFor(() => chart1.Series[2].Points.Count == 300));
                Assert.Equal(wave.Select(b => (double)b), Ys(h, chart1, 2));
                // Points are spaced 50 apart on X, so point 150 is at 7500.
                Assert.Equal(150 * 50.0, h.Ui(() => chart1.Series[2].Points[150].XValue));

                // Seeding the buffer with an array lets the check see button7 set it to null.
                typeof(Form1).GetField("strRecieve_0X", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(h.Form, new string[1]);
                h.Click("button7");
                Assert.Null(h.Get<string[]>("strRecieve_0X"));
            });
        }

        [Fact]
        public void LoadPushesTheCalibrationTableToTheDevice()
        {
            Run((d, h) =>
            {
                // Loading sends a 0x0E frame, then one 0x0F frame per table row 1 to 10 with the
                // row number in byte 3.
                Assert.Equal(new byte[] { 1, 1, 1, 1 }, Four(d.Next(0x0E), 2));
                Assert.True(h.WasShown("校正表发送成功"));
                for (int row = 1; row <= 10; row++)
                {
                    byte[] f = d.Next(0x0F);
                    Assert.Equal(row, f[3]);
                    // power × 16, coefficient × 1024: 50 → 03 20, 1.25 → 05 00, 60.5 → 03 C8
                    if (row == 3) Assert.Equal(new byte[] { 3, 0x20, 5, 0 }, Four(f, 4));
                    // Row 4's coefficient bytes 04 00 are 1024, a coefficient of 1.
                    if (row == 4) Assert.Equal(new byte[] { 3, 0xC8, 4, 0 }, Four(f, 4));
                }
            }, () =>
            {
                // prepare writes these before Form1 starts, so its load picks them up.
                MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[3]", "50", FormHost.IniPath);
                MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[4]", "60.5", FormHost.IniPath);
                MyConfig.WritePrivateProfileString("校正系数", "系数[3]", "1.25", FormHost.IniPath);
            });
        }

        static DataRow[] Template(DataTable t, double e1, double e2)
        {
            // Rows of template 2 whose first two energies equal the given values.
            return t.Select(string.Format("模板号=2 and 焊点能量1={0} and 焊点能量2={1}", e1, e2));
        }

        static void Run(Action<FakeDevice, FormHost> test, Action prepare = null)
        {
            using (FakeDevice d = new FakeDevice())
            using (FormHost h = FormHost.Start(d.Port, prepare)) test(d, h);
        }

        static byte[] F(byte cmd, params int[] rest) { return FakeDevice.Frame(cmd, rest); }

        /// <summary>
        /// Four bytes starting at index from, e.g. bytes 2–5 of a frame.
        /// </summary>
        static byte[] Four(byte[] f, int from) { return f.Skip(from).Take(4).ToArray(); }

        static void Set(FormHost h, string box, string text) { h.Ui(() => h.Get<Control>(box).Text = text); }

        static string T(FormHost h, string name)
        {
            // Status-strip labels are ToolStripItems, not Controls, so both kinds are read.
            return h.Ui(() => { object c = h.Get<object>(name); return c is Control ? ((Control)c).Text : ((ToolStripItem)c).Text; });
        }

        static void Shows(FormHost h, string name, string text)
        {
            // The current text is the failure message, so a timeout shows what was displayed.
            Assert.True(h.WaitFor(() => T(h, name) == text), T(h, name));
        }

        static double[] Ys(FormHost h, Chart c, int s)
        {
            return h.Ui(() => c.Series[s].Points.Select(p => p.YValues[0]).ToArray());
        }
    }
}
