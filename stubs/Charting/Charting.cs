/*
 * Stand-in for System.Windows.Forms.DataVisualization.Charting (the chart control of .NET Framework).
 * Mono's assembly of that name throws NotImplementedException (even ChartAreas.Add), so the program does
 * not reference it and compiles this file instead. It holds only the types and members that Form1, its
 * designer part and PriteRa.DataStatistic call. Paint draws each visible area (the areas split the
 * client area from top to bottom) with Titles[0] at its top, a frame, its Y range, and each enabled
 * series assigned to it as plain lines over the area's X and Y range; a point with two Y values (a band)
 * draws both as two lines, and a point with a Color of its own gets a small marker in that colour.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        static readonly Color[] palette = { Color.FromArgb(65, 140, 240), Color.FromArgb(252, 180, 65), Color.FromArgb(224, 64, 10), Color.FromArgb(5, 100, 146) };

        public ChartElementCollection<Series> Series { get; private set; }
        public ChartElementCollection<ChartArea> ChartAreas { get; private set; }
        public ChartElementCollection<Title> Titles { get; private set; }

        public Chart()
        {
            Series = new ChartElementCollection<Series>(this);
            ChartAreas = new ChartElementCollection<ChartArea>(this);
            Titles = new ChartElementCollection<Title>(this);
            BackColor = Color.White;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            List<ChartArea> areas = ChartAreas.Where(a => a.Visible).ToList();
            for (int i = 0; i < areas.Count; i++)
            {
                int h = ClientSize.Height / areas.Count;
                Rectangle r = new Rectangle(0, i * h, ClientSize.Width - 1, h - 1);
                if (Titles.Count > 0)
                {
                    g.DrawString(Titles[0].Text, Font, Brushes.Black, r.X + (r.Width - g.MeasureString(Titles[0].Text, Font).Width) / 2, r.Y + 2);
                }
                Rectangle plot = new Rectangle(r.X + 50, r.Y + Font.Height + 6, r.Width - 60, r.Height - Font.Height - 16);
                g.DrawRectangle(Pens.Gray, plot);
                // Series with no area name go to the first area, as the chart control does.
                string first = ChartAreas[0].Name;
                List<Series> list = Series.Where(s => s.Enabled && (string.IsNullOrEmpty(s.ChartArea) ? first : s.ChartArea) == areas[i].Name && s.Points.Count > 0).ToList();
                // Every series of one area shares its axes, so all of them are scaled to the area's range.
                List<PointF> all = list.SelectMany(s => Coords(s)).Where(p => !float.IsNaN(p.Y) && !float.IsInfinity(p.Y)).ToList();
                if (all.Count == 0 || plot.Width <= 0 || plot.Height <= 0) continue;
                float x0 = all.Min(p => p.X), x1 = all.Max(p => p.X), y0 = all.Min(p => p.Y), y1 = all.Max(p => p.Y);
                if (x1 == x0) { x0 -= 1; x1 += 1; }
                if (y1 == y0) { y0 -= 1; y1 += 1; }
                g.DrawString(y1.ToString("G5"), Font, Brushes.Black, r.X + 2, plot.Top - 2);
                g.DrawString(y0.ToString("G5"), Font, Brushes.Black, r.X + 2, plot.Bottom - Font.Height);
                Func<PointF, PointF> map = p => new PointF(plot.X + (p.X - x0) / (x1 - x0) * plot.Width, plot.Bottom - (p.Y - y0) / (y1 - y0) * plot.Height);
                for (int k = 0; k < list.Count; k++)
                {
                    Series s = list[k];
                    List<PointF> pts = Coords(s);
                    int n = s.Points.Count;
                    using (Pen pen = new Pen(s.Color.IsEmpty ? palette[Series.IndexOf(s) % palette.Length] : s.Color, 2))
                    {
                        // pts holds every point's first Y value, then every point's second Y value (if any).
                        for (int start = 0; start < pts.Count; start += n)
                        {
                            PointF[] line = pts.Skip(start).Take(n).Where(p => !float.IsNaN(p.Y) && !float.IsInfinity(p.Y)).Select(map).ToArray();
                            if (line.Length > 1) g.DrawLines(pen, line);
                            else if (line.Length == 1) g.DrawRectangle(pen, line[0].X - 1, line[0].Y - 1, 2, 2);
                        }
                    }
                    for (int j = 0; j < n; j++)
                    {
                        if (s.Points[j].Color.IsEmpty || s.Points[j].Color.A == 0 || float.IsNaN(pts[j].Y) || float.IsInfinity(pts[j].Y)) continue;
                        PointF c = map(pts[j]);
                        using (Brush b = new SolidBrush(s.Points[j].Color)) g.FillEllipse(b, c.X - 4, c.Y - 4, 8, 8);
                    }
                }
            }
        }

        // X is the point's XValue, or its position (1, 2, ...) when no point of the series has an X value.
        static List<PointF> Coords(Series s)
        {
            bool indexed = s.Points.All(p => p.XValue == 0);
            List<PointF> pts = new List<PointF>();
            int m = s.Points.Max(p => p.YValues.Length);
            for (int y = 0; y < m; y++)
                for (int j = 0; j < s.Points.Count; j++)
                    pts.Add(new PointF(indexed ? j + 1 : (float)s.Points[j].XValue, y < s.Points[j].YValues.Length ? (float)s.Points[j].YValues[y] : float.NaN));
            return pts;
        }
    }

    public class ChartElement
    {
        internal Chart chart;

        internal void Changed()
        {
            if (chart != null) chart.Invalidate();
        }
    }

    public class ChartElementCollection<T> : Collection<T> where T : ChartElement
    {
        Chart chart;

        internal ChartElementCollection(Chart chart)
        {
            this.chart = chart;
        }

        protected override void InsertItem(int index, T item)
        {
            item.chart = chart;
            base.InsertItem(index, item);
            chart.Invalidate();
        }
    }

    public class ChartArea : ChartElement
    {
        bool visible = true;

        public ChartArea(string name)
        {
            Name = name;
            AxisX = new Axis();
            AxisY = new Axis();
            AxisX2 = new Axis();
            AxisY2 = new Axis();
        }

        public string Name { get; set; }
        public bool Visible { get { return visible; } set { visible = value; Changed(); } }
        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
        public Axis AxisX2 { get; private set; }
        public Axis AxisY2 { get; private set; }
    }

    public class Axis
    {
        public Axis()
        {
            ScaleView = new AxisScaleView();
        }

        public AxisScaleView ScaleView { get; private set; }
    }

    public class AxisScaleView
    {
        // This chart has no zooming: every axis always shows the whole range of its points, so a
        // reset has no zoomed view to undo.
        public void ZoomReset(int numberOfViews)
        {
        }
    }

    public class Series : ChartElement
    {
        bool enabled = true;
        Color color;

        public Series(string name)
        {
            Name = name;
            ChartArea = "";
            Points = new DataPointCollection(this);
        }

        public string Name { get; set; }
        public string ChartArea { get; set; }
        public bool Enabled { get { return enabled; } set { enabled = value; Changed(); } }
        public Color Color { get { return color; } set { color = value; Changed(); } }
        public DataPointCollection Points { get; private set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        Series series;

        internal DataPointCollection(Series series)
        {
            this.series = series;
        }

        public DataPoint Add(params double[] y)
        {
            DataPoint p = new DataPoint();
            p.YValues = y;
            Add(p);
            return p;
        }

        public int AddXY(double x, double y)
        {
            DataPoint p = new DataPoint();
            p.XValue = x;
            p.YValues = new double[] { y };
            Add(p);
            return Count - 1;
        }

        protected override void InsertItem(int index, DataPoint item)
        {
            base.InsertItem(index, item);
            series.Changed();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            series.Changed();
        }
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; }
        public Color Color { get; set; }
    }

    public class Title : ChartElement
    {
        string text;

        public Title()
            : this("")
        {
        }

        public Title(string text)
        {
            this.text = text;
        }

        public string Text { get { return text; } set { text = value; Changed(); } }
    }
}
