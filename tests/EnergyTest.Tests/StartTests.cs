/*
 * Tests that start Form1 with nothing listening on its port and check what Form1_Load takes from
 * Config.ini: the IP, the thresholds, the polling interval and the calibration nodes. They also
 * cover computing calibration coefficients, reloading them from the file on confirmation, and
 * saving thresholds and K. Typed sends a key press through the box's real KeyPress handler to
 * check the number filter.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EnergyTest.Tests
{
    /// <summary>Start, settings and calibration with nothing listening on the port.</summary>
    public class StartTests
    {
        [Fact]
        public void LoadFillsTheBoxesFromConfigAndRunsToItsEnd()
        {
            // The upper threshold is written before start, so the box and the status label must
            // both show 7 after loading.
            using (FormHost host = FormHost.Start(0, () =>
                MyConfig.WritePrivateProfileString("阈值", "上阈值", "7", FormHost.IniPath)))
            {
                Assert.Equal("127.0.0.1", host.Ui(() => host.Get<TextBox>("tbx_IP").Text));
                Assert.Equal("7", host.Ui(() => host.Get<TextBox>("textBox_High").Text));
                Assert.Equal("7", host.Ui(() => host.Get<ToolStripStatusLabel>("toolLabel_High").Text));
                Assert.Equal("100", host.Ui(() => host.Get<TextBox>("textBox_PollingInterval").Text));
                Assert.Equal("200", host.Ui(() => host.Get<TextBox>("textBox_100P").Text));
                // The coefficient box shows three decimals.
                Assert.Equal("1.000", host.Ui(() => host.Get<TextBox>("textBox_10C").Text));
                // the last steps of Form1_Load: the panel is collapsed and the grids are loaded
                Assert.True(host.Ui(() => host.Get<SplitContainer>("splitContainer_Main").Panel2Collapsed), "Panel2");
                Assert.True(host.Ui(() => host.Get<RadioButton>("radioButton_Normal").Checked), "normal");
                // nothing listens: the calibration push fails and says so
                Assert.True(host.WasShown("校正表发送失败"), string.Join(";", host.Shown));
                Assert.True(File.Exists(Path.Combine(FormHost.Folder, "Energy.mdb")));
            }
        }

        [Fact]
        public void CalibrationIsComputedReloadedAndChecked()
        {
            using (FormHost host = FormHost.Start())
            {
                host.Ui(() =>
                {
                    host.Get<TextBox>("textBox_10P").Text = "25";
                    // The coefficients fit percent × the 100% reading / the entered reading: 0.1 ×
                    // 200 / 25 = 0.800 and 0.5 × 200 / 80 = 1.250.
                    host.Get<TextBox>("textBox_50P").Text = "80";
                });
                host.Click("button12");
                Assert.Equal("0.800", host.Ui(() => host.Get<TextBox>("textBox_10C").Text));
                Assert.Equal("1.250", host.Ui(() => host.Get<TextBox>("textBox_50C").Text));
                Assert.Equal("1.000", host.Ui(() => host.Get<TextBox>("textBox_100C").Text));
                // button12 only fills the boxes; Config.ini still holds 1.000.
                Assert.Equal("1.000", FormHost.Ini("校正系数", "系数[1]"));

                // Cancel keeps the boxes, OK reloads them from Config.ini
                host.Answers.Enqueue(DialogResult.Cancel);
                host.Click("button11");
                Assert.Equal("0.800", host.Ui(() => host.Get<TextBox>("textBox_10C").Text));
                host.Click("button11");
                Assert.Equal("1.000", host.Ui(() => host.Get<TextBox>("textBox_10C").Text));
                // Reloading also restores the node reading, 20, from the file.
                Assert.Equal("20", host.Ui(() => host.Get<TextBox>("textBox_10P").Text));

                // With one node empty, button12 refuses and leaves the coefficients unchanged.
                host.Ui(() => host.Get<TextBox>("textBox_30P").Text = "");
                host.Click("button12");
                Assert.True(host.WasShown("功率节点要全部填写"));
                Assert.Equal("1.000", host.Ui(() => host.Get<TextBox>("textBox_30C").Text));
            }
        }

        [Fact]
        public void ThresholdsAndKAreSavedAndTheBoxesTakeOnlyANumber()
        {
            using (FormHost host = FormHost.Start())
            {
                TextBox high = host.Get<TextBox>("textBox_High");
                host.Ui(() =>
                {
                    high.Text = "";
                    // From an empty box: the leading '.' is refused, 8 kept, 'a' refused, '.'
                    // kept, 5 kept, and the second '.' refused, giving 8.5.
                    foreach (char c in ".8a.5.") high.Text += Typed(high, c);
                    host.Get<TextBox>("textBox_Low").Text = "3";
                    host.Get<TextBox>("textBox_k").Text = "0.5";
                });
                Assert.Equal("8.5", host.Ui(() => high.Text));

                // button_ThresHold followed by button_OK saves the thresholds and K to Config.ini
                // and updates the status label.
                host.Click("button_ThresHold");
                host.Click("button_OK");
                Assert.Equal("8.5", FormHost.Ini("阈值", "上阈值"));
                Assert.Equal("3", FormHost.Ini("阈值", "下阈值"));
                Assert.Equal("3", host.Ui(() => host.Get<ToolStripStatusLabel>("toolLabel_Low").Text));
                Assert.Equal("0.5", FormHost.Ini("补偿系数", "K值"));
                // the other keys of the file stay
                Assert.Equal("127.0.0.1", FormHost.Ini("IP", "IP"));
                Assert.Equal("200", FormHost.Ini("功率节点", "节点功率读数[10]"));
            }
        }

        /// <summary>What a key press adds to the box once the box's wired KeyPress filter has seen it.</summary>
        static string Typed(TextBox box, char c)
        {
            KeyPressEventArgs e = new KeyPressEventArgs(c);
            // Calls the protected OnKeyPress by name, which runs the handlers wired to the box;
            // e.Handled tells whether the key was refused.
            FormHost.Raise(box, "OnKeyPress", e);
            return e.Handled ? "" : c.ToString();
        }
    }
}
