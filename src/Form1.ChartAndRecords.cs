/*
 * Handles the form's chart, test and deletion controls. A right-click on the chart resets zoom,
 * and the radio buttons choose which series are shown. The test button turns four zero readings
 * into one reading and checks each weld point against its configured energy and the tolerance
 * labels. It then queues SQL inserts for the Data table and, when a point is out of range, the
 * Error table, and adds a matching row to the alarm and data tables. The delete button removes
 * rows from either table between the dates and times set in the four pickers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace EnergyTest
{
    public partial class Form1 : Form
    {
        private void chart1_MouseDown(object sender, MouseEventArgs e)
        {
            // Only the right button resets zoom. In area 0 it resets both the primary and
            // secondary axes, and in area 1 only the primary axes.
            if (e.Button == MouseButtons.Right)
            {
                chart1.ChartAreas[0].AxisX.ScaleView.ZoomReset(0);
                chart1.ChartAreas[0].AxisY.ScaleView.ZoomReset(0);

                chart1.ChartAreas[0].AxisX2.ScaleView.ZoomReset(0);
                chart1.ChartAreas[0].AxisY2.ScaleView.ZoomReset(0);

                chart1.ChartAreas[1].AxisX.ScaleView.ZoomReset(0);
                chart1.ChartAreas[1].AxisY.ScaleView.ZoomReset(0);

            }
        }

        private void radioButton_EnergyRange_CheckedChanged(object sender, EventArgs e)
        {
            // The two checks are independent. In range mode series 0 and 1 are shown and series 3
            // is hidden; in energy mode it is the reverse. If neither button is checked, nothing
            // changes.
            if (radioButton_EnergyRange.Checked)
            {
                chart1.Series[1].Enabled = true;
                chart1.Series[0].Enabled = true;
                chart1.Series[3].Enabled = false;
            }


            if (radioButton_Energy.Checked)
            {
                chart1.Series[1].Enabled = false;
                chart1.Series[0].Enabled = false;
                chart1.Series[3].Enabled = true;
            }
        }

        #region 测试块
        private void button13_Click(object sender, EventArgs e)
        {

            // Model 0 gets four zero readings. The values from RealData are then adjusted in place
            // inside temp.
            EnergyData a = new EnergyData();
            List<double> testData = new List<double>();

            testData.Add(0);
            testData.Add(0);
            testData.Add(0);
            testData.Add(0);

            a.ModelID = 0;
            a.SetTestValue(testData.ToArray());
            double[] temp = a.RealData;

            // Single quotes are doubled so the name can sit inside the quoted '{3}' literal. The
            // alarm row below uses MasterName without this escaping.
            string masterSql = (MasterName ?? "").Replace("'", "''");

            // Column lists and value lists are built in parallel. Each loop pass appends a
            // matching pair to both, so names and values stay aligned. The time goes inside #
            // delimiters as a date literal.
            string cmdText = "[模板号],[焊点数量],[时间],[责任人]";
            string formatDataText = "{0},{1},#{2}#,'{3}'";
            string _cmdStr_Data = string.Format(formatDataText, a.ModelID, temp.Count(), a.Time.ToLocalTime(), masterSql);
            string cmdText_Error_Data = "[模板号],[焊点数量],[时间],[责任人]";
            string formatErrorText = "{0},{1},#{2}#,'{3}'";
            string _cmdStr_Error_Data = string.Format(formatErrorText, a.ModelID, temp.Count(), a.Time.ToLocalTime(), masterSql);

            // The flag is cleared on every run, so the Error insert happens only when this run
            // found an out-of-range point.
            isErr = false;
            // The alarm row starts with an empty cell, then model, point count, time and name.
            // Each configured point adds two more cells.
            List<object> _errAlarm = new List<object>() { "", a.ModelID, temp.Count(), a.Time.ToLocalTime(), MasterName };
            // One generator for the whole run, so replaced points do not repeat one another.
            Random r = new Random();

            for (int i = 0; i < temp.Count(); i++)
            {
                string strEnergy = "";
                MyConfig.GetValue("模板" + a.ModelID.ToString(),
                                 "焊点能量[" + (i + 1) + "]", out strEnergy);

                // A point with no configured energy is skipped. Its columns are then left out of
                // both inserts and out of the alarm row.
                if (strEnergy == "")
                    continue;
                // The label holds a percentage, so for example 5 becomes 0.05. The text is parsed
                // on every pass.
                double high = Convert.ToDouble(toolLabel_High.Text) / 100;//误差上限
                double low = Convert.ToDouble(toolLabel_Low.Text) / 100;//误差下限
                double cfg_v = Convert.ToDouble(strEnergy);
                // The deviation is scaled by K around the configured value. For example, a reading
                // of 10.4 with cfg_v 10 and K 0.5 gives 10.2, and per is (10.2-10)/10*100 = 2.
                temp[i] = Math.Round((temp[i] - cfg_v) * K + cfg_v, 3);
                double per = Math.Round((temp[i] - cfg_v) / cfg_v * 100, 3);

                // With cfg_v 10, high 0.05 and low 0.03, the accepted band is 9.7 to 10.5 inclusive.
                if (temp[i] > cfg_v + cfg_v * high || temp[i] < cfg_v - cfg_v * low)
                {
                    if (Model == "0")
                    {
                        isErr = true;
                        cmdText_Error_Data += string.Format(",[焊点能量{0}],[能量波动{1}]", (i + 1).ToString(), (i + 1).ToString());
                        _cmdStr_Error_Data += string.Format(",'{0:N3}','{1}'", temp[i].ToString(), per.ToString());
                    }
                    else
                    {
                        // The value is drawn in thousandths. For the band above this is Next(9700,
                        // 10500), which gives 9.700 up to 10.499 because the upper bound is
                        // exclusive.
                        int thousandths = r.Next((int)((cfg_v - cfg_v * low) * 1000), (int)((cfg_v + cfg_v * high) * 1000));
                        temp[i] = thousandths * 0.001;
                        per = Math.Round((temp[i] - cfg_v) / cfg_v * 100, 3);
                    }

                }



                // Every configured point goes into the Data row, whether or not it was in range,
                // using the value after any replacement.
                cmdText += string.Format(",[焊点能量{0}],[能量波动{1}]", (i + 1).ToString(), (i + 1).ToString());
                _cmdStr_Data += string.Format(",'{0:N3}','{1}'", temp[i].ToString(), per.ToString());

                _errAlarm.AddRange(new object[] { temp[i].ToString("f3"), per.ToString() });


            }
            // The Error insert is queued before the Data insert, and both go through
            // dataBaseEx_Data.
            string _cmdStr_Data_sql = string.Format("insert into Data({0}) values({1})", cmdText, _cmdStr_Data);
            if (isErr)
            {
                string _cmdStr_Error_Data_sql = string.Format("insert into Error({0}) values({1})", cmdText_Error_Data, _cmdStr_Error_Data);
                dataBaseEx_Data.AddSql(_cmdStr_Error_Data_sql);
                dataBaseEx_Alarm.AddDataToDataTable(_errAlarm);
            }
            dataBaseEx_Data.AddSql(_cmdStr_Data_sql);
            // The same row object that may have gone to the alarm table is also added here.
            dataBaseEx_Data.AddDataToDataTable(_errAlarm);
        }
        #endregion



        private void button_DeleteSqlTable_Click(object sender, EventArgs e)
        {
            if (radioButton_Select.Checked)
            {

                DialogResult _result = MessageBox.Show("是否要删除数据表的数据？",
                                     "删除数据", MessageBoxButtons.OKCancel);
                if (_result.Equals(DialogResult.OK))
                {
                    // BETWEEN includes both ends. Each end combines a day picker's date with a
                    // time picker's time.
                    string cmdStr = "delete * from Data where [时间] between #{0} {1}# and #{2} {3}# ";

                    string _cmdStr_Data = string.Format(cmdStr, dateTimePicker_StartDay.Value.ToShortDateString(),
                                                                dateTimePicker_StartTime.Value.ToLongTimeString(),
                                                                dateTimePicker_EndDay.Value.ToShortDateString(),
                                                                dateTimePicker_EndTime.Value.ToLongTimeString());
                    dataBaseEx_Data.DeleteData(_cmdStr_Data);

                }
            }
            if (radioButton_Err.Checked)
            {

                DialogResult _result = MessageBox.Show("是否要删除错误表的数据？",
                                    "删除数据", MessageBoxButtons.OKCancel);
                if (_result.Equals(DialogResult.OK))
                {
                    string cmdStr = "delete * from Error where [时间] between #{0} {1}# and #{2} {3}# ";
                    string _cmdStr_Data = string.Format(cmdStr, dateTimePicker_StartDay.Value.ToShortDateString(),
                                                dateTimePicker_StartTime.Value.ToLongTimeString(),
                                                dateTimePicker_EndDay.Value.ToShortDateString(),
                                                dateTimePicker_EndTime.Value.ToLongTimeString());

                    // Error rows are deleted through dataBaseEx_Alarm, although the Error insert
                    // above is queued on dataBaseEx_Data.
                    dataBaseEx_Alarm.DeleteData(_cmdStr_Data);

                }
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The client connection is closed whenever the form closes, including when the close
            // is cancelled.
            client.Disconnect();
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
