using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace EnergyTest.Tests
{
    /// <summary>The chart: zoom reset and panel toggle, the deviation chart, chart2's reference line.</summary>
    public class ChartTests
    {
        [Fact]
        public void RightClickResetsZoomAndDoubleClickTogglesThePanel()
        {
            using (FormHost host = FormHost.Start())
            {
                Chart chart1 = host.Get<Chart>("chart1");
                SplitContainer split = host.Get<SplitContainer>("splitContainer_Main");
                host.Ui(() => FormHost.Raise(chart1, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 10, 10, 0)));
                Assert.True(host.Ui(() => split.Panel2Collapsed));
                host.Ui(() => FormHost.Raise(chart1, "OnDoubleClick", System.EventArgs.Empty));
                Assert.False(host.Ui(() => split.Panel2Collapsed));
                host.Ui(() => FormHost.Raise(chart1, "OnDoubleClick", System.EventArgs.Empty));
                Assert.True(host.Ui(() => split.Panel2Collapsed));
            }
        }

        [Fact]
        public void DeviationChartMarksThePointsOutsideTheThresholds()
        {
            using (FormHost host = FormHost.Start())
            {
                // template 3 has three points; a fourth value has no template energy and ends the drawing
                MyConfig.WritePrivateProfileString("模板3", "焊点能量[1]", "100", FormHost.IniPath);
                MyConfig.WritePrivateProfileString("模板3", "焊点能量[2]", "200", FormHost.IniPath);
                MyConfig.WritePrivateProfileString("模板3", "焊点能量[3]", "100", FormHost.IniPath);
                Chart chart1 = host.Get<Chart>("chart1");
                host.Form.DisplayChart(3, new double[] { 105, 180, 97, 300 });
                Assert.True(host.WaitFor(() => chart1.Titles[0].Text == "模版3"));
                DataPoint[] pts = host.Ui(() => chart1.Series[3].Points.ToArray());
                Assert.Equal(new double[] { 5, -10, -3 }, pts.Select(p => p.YValues[0]));
                // in band means -下阈值 <= deviation <= 上阈值 (5 and 5 as the labels show them): 5 and -3 get no marker, -10 a green one
                Assert.Equal(new[] { Color.Transparent, Color.LimeGreen, Color.Transparent }, pts.Select(p => p.Color));
            }
        }

        [Fact]
        public void Button9DrawsTheReferenceLineOnChart2()
        {
            using (FormHost host = FormHost.Start())
            {
                Chart chart2 = host.Get<Chart>("chart2");
                host.Ui(() =>
                {
                    // show chart2's tab pages, as a user does before pressing button9 beside it
                    for (Control c = chart2; c != null; c = c.Parent)
                        if (c is TabPage) ((TabControl)c.Parent).SelectedTab = (TabPage)c;
                    foreach (Series s in chart2.Series) s.Points.Clear();
                });
                Assert.Equal(0, host.Ui(() => Coloured(chart2)));
                host.Click("button9");
                host.Click("button9");
                DataPoint[] pts = host.Ui(() => chart2.Series[1].Points.ToArray());
                Assert.Equal(Enumerable.Range(1, 10).Select(i => (double)i), pts.Select(p => p.XValue));
                Assert.Equal(8.24, pts[0].YValues[0], 6);
                Assert.Equal(82.4, pts[9].YValues[0], 6);
                Assert.True(host.Ui(() => Coloured(chart2)) > 50);
            }
        }

        /// <summary>How many pixels of the chart as drawn are neither grey nor white (the series' lines).</summary>
        static int Coloured(Control c)
        {
            using (Bitmap b = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
                int n = 0;
                for (int x = 0; x < b.Width; x++)
                    for (int y = 0; y < b.Height; y++)
                    {
                        Color p = b.GetPixel(x, y);
                        if (p.R != p.G || p.G != p.B) n++;
                    }
                return n;
            }
        }
    }
}
