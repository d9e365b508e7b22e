/*
 * Checks Form1's designer-built parts through FormHost. Each test starts a fresh form, drives it
 * by raising protected On… methods or by clicking, and reads controls on the UI thread. Covered
 * are the owner-drawn main tabs, the clock and acknowledgement timers, and the placement of every
 * control field.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EnergyTest.Tests
{
    /// <summary>The designer part: owner-drawn tabs, the clock, the status text, every control in reach.</summary>
    public class DesignerTests
    {
        [Fact]
        public void EveryMainTabIsDrawnThroughTheOwnerDrawHandler()
        {
            using (FormHost host = FormHost.Start())
            {
                TabControl tabs = host.Get<TabControl>("tabControl_Main");
                Assert.Equal(TabDrawMode.OwnerDrawFixed, host.Ui(() => tabs.DrawMode));
                // each tab: the background inside its bounds, nothing outside; a page without an image throws
                int[][] pixels = host.Ui(() => Enumerable.Range(0, tabs.TabCount).Select(i =>
                {
                    // Each tab is drawn into its own black 120×50 bitmap, with a 100×30 item
                    // rectangle at (10,10) and yellow as back colour, so one pixel inside and one
                    // outside show whether the handler painted just its bounds.
                    using (Bitmap bmp = new Bitmap(120, 50))
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.Black);
                        FormHost.Raise(tabs, "OnDrawItem", new DrawItemEventArgs(g, tabs.Font, new Rectangle(10, 10, 100, 30), i,
                            DrawItemState.None, Color.Black, Color.Yellow));
                        return new[] { bmp.GetPixel(50, 25).ToArgb(), bmp.GetPixel(5, 5).ToArgb() };
                    }
                }).ToArray());
                // The main tab control is expected to hold four pages.
                Assert.Equal(4, pixels.Length);
                Assert.All(pixels, p => Assert.Equal(new[] { Color.Yellow.ToArgb(), Color.Black.ToArgb() }, p));
            }
        }

        [Fact]
        public void Timer1KeepsTheClockGoing()
        {
            using (FormHost host = FormHost.Start())
            {
                ToolStripStatusLabel clock = host.Get<ToolStripStatusLabel>("toolLabel_Time");
                // Blanking the label first means the wait only succeeds once timer1 has written it
                // again.
                host.Ui(() => clock.Text = "");
                Assert.True(host.WaitFor(() => clock.Text != "", 3000));
                DateTime shown = DateTime.Parse(host.Ui(() => clock.Text));
                // The text must parse as a time within 3 seconds of now, so it is the current time
                // and not a fixed value.
                Assert.True(Math.Abs((DateTime.Now - shown).TotalSeconds) < 3);
                string first = host.Ui(() => clock.Text);
                // A second change within 3 seconds shows the timer keeps ticking.
                Assert.True(host.WaitFor(() => clock.Text != first, 3000));
            }
        }

        [Fact]
        public void AcknowledgementShowsInTheStatusBarUntilTimer2BlanksIt()
        {
            using (FakeDevice device = new FakeDevice())
            using (FormHost host = FormHost.Start(device.Port))
            {
                ToolStripStatusLabel status = host.Get<ToolStripStatusLabel>("toolStripStatusLabel4");
                System.Windows.Forms.Timer timer2 = host.Get<System.Windows.Forms.Timer>("timer2");
                // Waiting for these start-up frames lets the link and polling settle before the
                // acknowledgement is sent.
                Assert.NotNull(device.Next(0x0C));
                // timer3 polls status and production once a second
                Assert.NotNull(device.Next(0x07, 3000));
                Assert.NotNull(device.Next(0x0A, 3000));

                device.Send(FakeDevice.Frame(0x01));
                Assert.True(host.WaitFor(() => status.Text == "工作模式设定成功", 2000));
                // The label must also be on a visible strip of this form, not merely hold the
                // text.
                Assert.True(host.Ui(() => timer2.Enabled && status.Owner.Visible && status.Owner.FindForm() == host.Form));
                // Timer2 gets up to 6 seconds to blank the text and must then stop itself.
                Assert.True(host.WaitFor(() => status.Text == "", 6000));
                Assert.False(host.Ui(() => timer2.Enabled));
            }
        }

        [Fact]
        public void EveryControlSitsOnTheFormInsideItsParentAndEveryButtonHasACaption()
        {
            using (FormHost host = FormHost.Start())
            {
                // Every Control-typed field except context menus is lost when it is not on the
                // form, spills outside its parent's client area, or is a ButtonBase with an empty
                // caption.
                string[] lost = host.Ui(() => typeof(Form1).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && !typeof(ContextMenuStrip).IsAssignableFrom(f.FieldType))
                    .Where(f =>
                    {
                        Control c = (Control)f.GetValue(host.Form);
                        return c.FindForm() != host.Form || !c.Parent.ClientRectangle.Contains(c.Bounds)
                            || (c is ButtonBase && c.Text == "");
                    })
                    .Select(f => f.Name).ToArray());
                Assert.Empty(lost);
                // the context menus open on their grids
                Assert.Same(host.Get<ContextMenuStrip>("contextMenuStrip_EnergyParam"), host.Get<DataGridView>("dataGridView_Limit").ContextMenuStrip);
                Assert.Same(host.Get<ContextMenuStrip>("contextMenuStrip_EnergyData"), host.Get<DataGridView>("dataGridView_EnergyData").ContextMenuStrip);
                // button6_Click's own button toggles the start button's running look
                host.Click("button17");
                Assert.Equal(Color.LimeGreen, host.Ui(() => host.Get<Button>("button5").BackColor));
                host.Click("button17");
                Assert.Equal(Color.White, host.Ui(() => host.Get<Button>("button5").BackColor));
            }
        }
    }
}
