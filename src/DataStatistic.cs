/*
 * The deviation series of the chart: DataSeries feeds one chart series (chart1.Series[3]) with values,
 * each point taking the colour set before it was added, and UpdateDataSeries redraws the chart.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms.DataVisualization.Charting;

namespace PriteRa.DataStatistic
{
    public class DataSeries
    {
        private Series series;

        public DataSeries(Series series)
        {
            this.series = series;
            Values = new List<double>();
        }

        /// <summary>
        /// The values added since the list was last cleared.
        /// </summary>
        public List<double> Values { get; private set; }

        /// <summary>
        /// The colour that the next added point takes.
        /// </summary>
        public Color Color { get; set; }

        public void Add(double v)
        {
            Values.Add(v);
            series.Points.Add(v).Color = Color;
        }
    }

    public static class ChartExtensions
    {
        public static void UpdateDataSeries(this Chart chart)
        {
            chart.Invalidate();
        }
    }
}
