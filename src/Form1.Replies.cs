/*
 * Runs the device side and the result side of the monitor form. AnalyzeComMessage decodes each
 * reply frame in m_RecvCmd on the UI thread. Status and setting replies only update controls.
 * Header replies for training, sampling and waveform data send a request back and raise a
 * receiving flag, so the next unmatched frame is read from m_RecvData as energy values. Sample
 * readings go into m_TestData for backgroundWorker_Data_DoWork, are scored against template
 * energies kept in the INI file, and are written to the Data and Error tables. Training readings
 * replace one template in the Model table and the INI file. Grid selection, date queries, Excel
 * export and the chart read those same tables and INI keys back.
 */
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System;
using System.IO.Ports;             //SerialPort 类所在的命名空间
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

using PriteRa.DataStatistic;

using System.Data.OleDb;

using _DatabaseEx;
namespace EnergyTest
{
    #region
    public partial class Form1 : Form
    {
        #region System.Windows.Forms.EventHandler 
        /// <summary>
        /// Decodes one received frame. Every known reply starts with 0x55, and byte 1 is the
        /// command code. Byte 1 picks a branch of the else-if chain. The two payload branches at
        /// the end are reached only when no command code matched and a receiving flag is still set
        /// from an earlier header frame. All work runs inside Invoke, so it may be called from the
        /// serial receive thread. An exception thrown in the delegate comes back through Invoke and
        /// is logged with str in red.
        /// </summary>
        public void AnalyzeComMessage()
        {
            //支持跨线程调用显示
            try
            {
                this.Invoke(new EventHandler(delegate
                {
                    // Status reply. Byte 3 equal to 1 means a check is running. isEnd is set, and
                    // the OK/NG picture switches to image 2 unless _bFlag is set. Any other byte 3
                    // shows the finished text. This test opens the else-if chain below, so a status
                    // reply never reaches the payload branches.
                    if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x07)
                    {
                        if (m_RecvCmd[3] == 0x01)
                        {
                            textBox_State.Text = "检测中";
                            isEnd = true;
                            if (!_bFlag)
                            {
                                pictureBox_OKNG.BackgroundImage = imageList2.Images[2];
                            }
                        }
                        else
                            textBox_State.Text = "检测完成";
                    }

                    // Reply 0x00 resets the OK/NG picture to its initial image.
                    else if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x00)
                    {
                        //清除报警
                        pictureBox_OKNG.BackgroundImage = pictureBox_OKNG.InitialImage;

                    }

                    else if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x0c)
                    {
                        //查询工作模式
                        switch (m_RecvCmd[3])
                        {
                            // Byte 3 is the work-mode code, 0 to 3. Each case mirrors the same
                            // control changes made in button1_Click, so the form matches the
                            // device. Only mode 3 shows the amplitude label and box. Any other
                            // code leaves the mode controls unchanged, but the fields below are
                            // still read.
                            case 0:
                                label_WorkMode.Text = "监测模式";
                                radioButton_Normal.Checked = true;
                                label43.Visible = false;
                                textBox11.Visible = false;
                                break;
                            case 1:
                                label_WorkMode.Text = "示教模式";
                                radioButton_ACheck.Checked = true;
                                // Teach mode makes the template grid read-only while the device is
                                // teaching.
                                dataBaseEx_Mod.ReadOnly = true;
                                label43.Visible = false;
                                textBox11.Visible = false;
                                break;
                            case 2:
                                label_WorkMode.Text = "不监测模式";
                                radioButton_UnMonitor.Checked = true;
                                label43.Visible = false;
                                textBox11.Visible = false;
                                break;
                            case 3:
                                label_WorkMode.Text = "示波器模式";
                                radioButton1.Checked = true;
                                label43.Visible = true;
                                textBox11.Visible = true;
                                break;
                            default:
                                break;
                        }
                        // Byte 4 is the current template number. It is shown and also stored in
                        // iCurFileNo, which the payload branches use as the model ID.
                        label_CurrentTip.Text = "模板号：" + m_RecvCmd[4];
                        iCurFileNo = m_RecvCmd[4];
                        textBox_CurFileNo.Text = m_RecvCmd[4].ToString();
                        // Byte 5 feeds both threshold fields and both text boxes.
                        dThresholdHigh = m_RecvCmd[5];
                        dThresholdLow = m_RecvCmd[5];
                        textBox_High.Text = m_RecvCmd[5].ToString();
                        textBox_Low.Text = m_RecvCmd[5].ToString();
                        // Bytes 6 and 7 form a big-endian 16-bit sample cycle. For example, 0x01
                        // and 0x2C give 1*256 + 44 = 300. The scope branch uses iSampleCycle to
                        // estimate the cycle time.
                        iSampleCycle = m_RecvCmd[6] * 256 + m_RecvCmd[7];

                        textBox_SampleInterval.Text = iSampleCycle.ToString();


                    }
                    else if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x10)
                    {
                        //查询采样数据
                        iCurFileNo = m_RecvCmd[3];
                        // Training header. Byte 3 is the template number and byte 4 the weld-point
                        // count. iWeldPointCnt later sets how many 4-byte values the training
                        // branch reads.
                        textBox_CurFileNo.Text = m_RecvCmd[3].ToString();
                        iWeldPointCnt = m_RecvCmd[4];
                        textBox_LaserPointCnt.Text = m_RecvCmd[4].ToString();
                        pictureBox_OKNG.BackgroundImage = pictureBox_OKNG.InitialImage;
                        // Only a header with byte 2 equal to 2 carries a cycle time and starts the
                        // data request.
                        if (m_RecvCmd[2] == 2)
                        {
                            // Bytes 6 to 9 form a big-endian 32-bit cycle time in milliseconds. 00
                            // 00 03 E8 gives 1000, which TimeSpan shows as "00:00:01".
                            int Ct = (m_RecvCmd[6] << 24) + (m_RecvCmd[7] << 16) + (m_RecvCmd[8] << 8) + m_RecvCmd[9];
                            TimeSpan ts = new TimeSpan(0, 0, 0, 0, Ct);
                            textBox_CT.Text = ts.ToString();
                            try
                            {
                                // Sends 0x55 0x10 back to request the data. m_bRecvingTrain is
                                // raised only when sending works, so the next unmatched frame is
                                // taken as training energies.
                                InitMessageArray();
                                m_TxHexMessage[0] = 0X55;
                                m_TxHexMessage[1] = 0X10;
                                if (!SendHexData()) MessageBox.Show("发送失败", "错误");
                                else m_bRecvingTrain = true;
                            }
                            catch { }
                        }
                    }
                    else if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x11)
                    {
                        //查询采样数据
                        iCurFileNo = m_RecvCmd[3];
                        // Sample header. It has the same layout as the training header, but the
                        // request is sent only when _bFlag is false.
                        textBox_CurFileNo.Text = m_RecvCmd[3].ToString();
                        iWeldPointCnt = m_RecvCmd[4];
                        textBox_LaserPointCnt.Text = m_RecvCmd[4].ToString();
                        pictureBox_OKNG.BackgroundImage = pictureBox_OKNG.InitialImage;

                        if (m_RecvCmd[2] == 2)
                        {
                            int Ct = (m_RecvCmd[6] << 24) + (m_RecvCmd[7] << 16) + (m_RecvCmd[8] << 8) + m_RecvCmd[9];

                            TimeSpan ts = new TimeSpan(0, 0, 0, 0, Ct);
                            textBox_CT.Text = ts.ToString();
                            if (!_bFlag)
                            {
                                try
                                {
                                    InitMessageArray();
                                    m_TxHexMessage[0] = 0X55;
                                    m_TxHexMessage[1] = 0X11;
                                    // On a failed send, return leaves the delegate at once and
                                    // m_bRecvingSample stays false, so no payload is expected.
                                    if (!SendHexData()) { MessageBox.Show("发送失败", "错误"); return; }
                                    else m_bRecvingSample = true;
                                }
                                catch { }
                            }
                        }
                    }
                    else if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x12)
                    {
                        //采集波形
                        iCurFileNo = m_RecvCmd[3];
                        textBox_CurFileNo.Text = m_RecvCmd[3].ToString();
                        // Waveform header. Bytes 4 and 5 form a big-endian point count for the
                        // scope trace. Byte 2 is used as the weld-point count here, not byte 4.
                        m_iScopeLen = m_RecvCmd[4] * 256 + m_RecvCmd[5];
                        iWeldPointCnt = m_RecvCmd[2];  //复位波形点数
                        this.textBox_LaserPointCnt.Text = m_RecvCmd[2].ToString();
                        pictureBox_OKNG.BackgroundImage = pictureBox_OKNG.InitialImage;
                        // Reads the amplitude and sends the request only when byte 2 is at least
                        // 1.
                        if (m_RecvCmd[2] >= 1)
                        {
                            //波形幅度
                            double pp =
                            ((m_RecvCmd[6] << 24) + (m_RecvCmd[7] << 16) + (m_RecvCmd[8] << 8) + m_RecvCmd[9])
                                / (Convert.ToDouble(this.textBox_PollingInterval.Text));
                            // The 32-bit value in bytes 6 to 9 is divided by the number in
                            // textBox_PollingInterval and shown with three decimals. A value of
                            // 12345 with an interval of 100 shows as 123.450. Text that is not a
                            // number throws, and the outer catch logs the frame.
                            this.textBox11.Text = pp.ToString("#0.000");

                            // Estimated trace length in milliseconds. With 500 points and a sample
                            // cycle of 10, 500*10*8/100 gives 400 ms, shown as "00:00:00.4000000".
                            // The product is done in int before the division.
                            int Ct = m_iScopeLen * iSampleCycle * 8 / 100;
                            TimeSpan ts = new TimeSpan(0, 0, 0, 0, Ct);
                            textBox_CT.Text = ts.ToString();
                            if (!_bFlag)
                            {
                                try
                                {
                                    InitMessageArray();
                                    m_TxHexMessage[0] = 0X55;
                                    m_TxHexMessage[1] = 0X12;
                                    if (!SendHexData()) MessageBox.Show("发送失败", "错误");
                                    else
                                    {
                                        // m_Rxlen is reset together with raising the scope flag,
                                        // before the waveform stream arrives.
                                        m_bRecvingScope = true;
                                        m_Rxlen = 0;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    else
                        //查询能量设置
                        if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x0a)
                        {
                            // Production reply. Capacity is the big-endian 32-bit total from bytes
                            // 6 to 9. NgCount, the big-endian 16-bit count in bytes 4 and 5, is
                            // subtracted from it to get the pass rate.
                            NgCount = m_RecvCmd[4] * 256 + m_RecvCmd[5];
                            Capacity = (m_RecvCmd[6] << 24) + (m_RecvCmd[7] << 16) + (m_RecvCmd[8] << 8) + m_RecvCmd[9];
                            this.textBox_ProductionCnt.Text = Capacity.ToString();


                            // The pass rate stays 0 when Capacity is 0, which avoids a division by
                            // zero. Capacity 200 and NgCount 5 give (200-5)/200 = 0.975, shown as
                            // 97.5.
                            double yd = 0;
                            if (Capacity > 0)
                                yd = (Capacity * 1.0 - NgCount) / Capacity;
                            this.textBox_Yield.Text = Math.Round(yd * 100, 2).ToString();
                        }
                        else
                            if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x0d)
                            {
                                // Version reply. Byte 3 is shown through
                                // VerInformationInfo.ShowVersion on the UI thread.
                                VerInformationInfo laser = new VerInformationInfo()
                               {
                                   form = this,
                                   Version = m_RecvCmd[3].ToString()
                               };
                                this.Invoke(new EventHandler(laser.ShowVersion));
                            }
                            else if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x01)
                            {
                                // Replies 0x01, 0x02 and 0x03 acknowledge the mode, alarm-clear
                                // and interval commands sent by the buttons below.
                                ShowValue("工作模式设定成功");
                            }
                            else if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x02)
                            {
                                ShowValue("报警清除成功");
                            }
                            else if (m_RecvCmd[0] == 0x55 & m_RecvCmd[1] == 0x03)
                            {
                                ShowValue("采样间隔设定成功");
                            }
                            else if (m_bRecvingSample)
                            {
                                #region  接收采样数据
                                // Sample payload. Every 4 bytes of m_RecvData form one big-endian
                                // reading. Each reading is divided by the polling-interval box and
                                // rounded to 3 decimals, so 00 00 27 10 with interval 100 becomes
                                // 100.000. iWeldPointCnt from the header sets how many readings
                                // are taken, so the header must arrive first.
                                EnergyData data = new EnergyData();
                                List<double> lstEnergy = new List<double>();

                                data.ModelID = iCurFileNo;
                                int count = iWeldPointCnt;

                                // A negative template number drops the payload, and
                                // m_bRecvingSample stays set.
                                if (data.ModelID < 0) return;

                                for (int i = 0; i < count * 4; i += 4)
                                {
                                    int vEnergy = (m_RecvData[i] << 24) + (m_RecvData[i + 1] << 16) + (m_RecvData[i + 2] << 8) + m_RecvData[i + 3];
                                    lstEnergy.Add(Math.Round(vEnergy / Convert.ToDouble(this.textBox_PollingInterval.Text), 3));
                                }
                                data.SetTestValue(lstEnergy.ToArray());
                                // Queues the reading for backgroundWorker_Data_DoWork, then polls
                                // every millisecond until finish is true. finish is cleared right
                                // after and set to true again once this packet's rows are queued
                                // below, or by the catch at the end when handling the packet throws.
                                m_TestData.Enqueue(data);
                                while (true)
                                {
                                    if (finish) break;
                                    Thread.Sleep(1);
                                }
                                finish = false;
                                double[] score = data.RealData;
                                // Column and value lists for the Data and Error inserts start the
                                // same. Time is written as an Access #date# literal, and the
                                // person's name goes through SqlText so that quotes inside it stay
                                // in the string.
                                string SaveDataSql_mm = "[模板号],[焊点数量],[时间],[责任人]";
                                string SaveDataSql_dd = string.Format("{0},{1},#{2}#,'{3}'", data.ModelID, score.Count(), data.Time.ToLocalTime(), SqlText(MasterName));

                                string SaveErrSql_mm = "[模板号],[焊点数量],[时间],[责任人]";
                                string SaveErrSql_dd = string.Format("{0},{1},#{2}#,'{3}'", data.ModelID, score.Count(), data.Time.ToLocalTime(), SqlText(MasterName));
                                isErr = false;
                                List<object> objs = new List<object>();
                                // Grid row for the in-memory tables: a leading empty slot, then
                                // model, reading count, time and name, then one formatted value
                                // and deviation pair per scored point.
                                objs.AddRange(new object[] { String.Empty, data.ModelID, score.Count(), data.Time.ToLocalTime(), MasterName });

                                for (int i = 0; i < score.Count(); i++)
                                {
                                    string strEnergy = "";
                                    // The template energy for point i+1 is read from INI section
                                    // "模板N", key "焊点能量[i+1]", which the training branch writes.
                                    // Points without a template value are skipped completely: no
                                    // column, no grid value and no alarm check.
                                    MyConfig.GetValue("模板" + data.ModelID.ToString(), "焊点能量[" + (i + 1).ToString() + "]", out strEnergy);
                                    if (strEnergy == "") continue;

                                    // The tool-label tolerances are percentages. 10 becomes 0.1,
                                    // so a template of 100 gives a pass band from 90 to 110 when
                                    // both labels read 10.
                                    double high = Convert.ToDouble(toolLabel_High.Text) / 100;
                                    double low = Convert.ToDouble(toolLabel_Low.Text) / 100;
                                    double _Energy = Convert.ToDouble(strEnergy);   //模版能量

                                    // Pulls the reading toward the template by factor K before it
                                    // is judged. With template 100, reading 110 and K = 0.5, the
                                    // result is (110-100)*0.5+100 = 105, and the deviation is
                                    // (105-100)/100*100 = 5 percent.
                                    score[i] = Math.Round(((score[i] - _Energy) * K + _Energy), 3);
                                    double per = Math.Round((((score[i] - _Energy) / _Energy) * 100), 3);

                                    if (score[i] > _Energy + _Energy * high || score[i] < _Energy - _Energy * low)
                                    {
                                        // Points outside the band add columns to the Error insert
                                        // only when Model is "0". In any other mode isErr stays
                                        // false and nothing goes to the alarm table.
                                        if (Model == "0")
                                        {
                                            isErr = true;
                                            SaveErrSql_mm += string.Format(",[焊点能量{0}],[能量波动{1}]", (i + 1).ToString(), (i + 1).ToString());
                                            SaveErrSql_dd += string.Format(",'{0:N3}','{1}'", score[i].ToString(), per.ToString());
                                        }
                                    }

                                    // Every scored point is added to the Data insert, whether or
                                    // not it is in range.
                                    SaveDataSql_mm += string.Format(",[焊点能量{0}],[能量波动{1}]", (i + 1).ToString(), (i + 1).ToString());
                                    SaveDataSql_dd += string.Format(",'{0:N3}','{1}'", score[i].ToString(), per.ToString());

                                    objs.AddRange(new[] { score[i].ToString("f3"), per.ToString() });
                                }
                                string sql_d = string.Format("insert into Data({0}) values({1})", SaveDataSql_mm, SaveDataSql_dd);
                                // The Error insert and the alarm-grid row are added only when at
                                // least one point failed. The alarm row still holds every scored
                                // point, not just the failing ones.
                                if (isErr)
                                {
                                    string sql_e = string.Format("insert into Error({0}) values({1})", SaveErrSql_mm, SaveErrSql_dd);
                                    dataBaseEx_Data.AddSql(sql_e);
                                    dataBaseEx_Alarm.AddDataToDataTable(objs);
                                }
                                dataBaseEx_Data.AddSql(sql_d);
                                dataBaseEx_Data.AddDataToDataTable(objs);

                                // Lets the next sample packet get past its wait loop, then
                                // refreshes both grids and clears the sample flag.
                                finish = true;
                                dataBaseEx_Data.RefreshDataBinding();
                                dataBaseEx_Alarm.RefreshDataBinding();
                                m_bRecvingSample = false;
                                #endregion
                            }
                            else if (m_bRecvingTrain)
                            {
                                #region 训练能量
                                // Training payload. Readings are decoded the same way as samples,
                                // and they become the template for iCurFileNo.
                                EnergyData data = new EnergyData();
                                List<double> lstEnergy = new List<double>();

                                int modelID = iCurFileNo;
                                int count = iWeldPointCnt;

                                if (modelID < 0) return;

                                // The delete and the insert are queued in this order, so the old
                                // Model row for the template is replaced, not duplicated.
                                string sql_d = ("delete from Model where 模板号 = " + modelID);
                                dataBaseEx_Mod.AddSql(sql_d);

                                string sql_col = "[模板号],[焊点数量]";
                                string sql_value = "";
                                // The INI file receives the point count and each energy under
                                // section "模板N". These are the keys the sample branch and
                                // DisplayChart read back.
                                MyConfig.WritePrivateProfileString("模板" + modelID.ToString(), "出光点数", count.ToString(), MyConfig.IniFilePath);
                                sql_value = modelID.ToString() + "," + count.ToString();
                                double[] energy = new double[count];

                                for (int i = 0; i < count; i++)
                                {
                                    int vEnergy = (m_RecvData[i * 4] << 24) + (m_RecvData[i * 4 + 1] << 16) + (m_RecvData[i * 4 + 2] << 8) + m_RecvData[i * 4 + 3];
                                    energy[i] = Math.Round(vEnergy / Convert.ToDouble(this.textBox_PollingInterval.Text), 3);
                                }
                                for (int i = 0; i < energy.Count(); i++)
                                {
                                    MyConfig.WritePrivateProfileString("模板" + modelID.ToString(), ("焊点能量[" + (i + 1).ToString() + "]"), energy[i].ToString(), MyConfig.IniFilePath);
                                    sql_col += ",[" + ("焊点能量" + (i + 1).ToString()) + "]";
                                    sql_value += "," + energy[i];
                                }
                                sql_d = string.Format("insert into Model({0}) values({1})", sql_col, sql_value);
                                this.dataBaseEx_Mod.AddSql(sql_d);
                                // Reloads the template grid from the database after the queued
                                // statements, then clears the training flag.
                                this.dataBaseEx_Mod.RefreshDataBySql();
                                this.dataBaseEx_Mod.RefreshDataBinding();
                                InitModels();
                                m_bRecvingTrain = false;
                                #endregion
                            }

                }));
            }
            catch
            {
                // Any exception while handling a frame ends here. finish is set again so that the
                // next sample packet does not wait for this one. The raw text in str is logged as
                // a bad packet.
                finish = true;
                AddMessage("异常数据包" + str, Color.Red);
            }
        }

        /// <summary>
        /// Doubles every single quote so the value stays inside a quoted SQL string literal. A name
        /// with one quote gets two. Null is passed through as null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }


        /// <summary>
        /// Shows a device acknowledgement through ShowValueInfo. The Invoke call waits until the UI
        /// thread has run it.
        /// </summary>
        private void ShowValue(string Value)
        {
            ShowValueInfo laser = new ShowValueInfo()
            {
                Value = Value,
                form = this
            };
            this.Invoke(new EventHandler(laser.ShowValue));
        }


        /// <summary>
        /// Backing field for the Testing property.
        /// </summary>
        bool testing;
        private bool Testing
        {
            get { return testing; }
            set { testing = value; }
        }

        /// <summary>
        /// Name of the person on duty. It is stored with every Data and Error row.
        /// </summary>
        public string MasterName { set; get; }
        /// <summary>
        /// Endless consumer of m_TestData, polling every 20 ms. It matches each queued reading to a
        /// template, attaches per-point corrections, queues chart data, and posts a refresh of the
        /// production labels.
        /// </summary>
        private void backgroundWorker_Data_DoWork(object sender, DoWorkEventArgs e)
        {
            Action actUpdateCaption = null;
            while (true)
            {
                Thread.Sleep(20);
                while (m_TestData.Count > 0)
                {
                    Thread.Sleep(20);
                    EnergyData data = (EnergyData)m_TestData.Dequeue();
                    #region 昨日范围(查标)
                    int findModel = -1;
                    // Finds the row in m_models whose first column equals the template number. The
                    // same index is then used in Limits.Models and Corrections.Models, so those
                    // lists must stay in step with the rows of m_models.
                    for (int i = 0; i < m_models.Rows.Count; i++)
                    {
                        if ((m_models.Rows[i].ItemArray.Count() > 0) && Convert.ToInt32(m_models.Rows[i][0]) == data.ModelID)
                        {
                            findModel = i;
                            break;
                        }
                    }
                    DataTable m_dt = new DataTable();
                    DataTable m_cm = new DataTable();
                    // With no matching template, the limit and correction tables stay empty.
                    if (findModel >= 0)
                    {
                        m_dt = Limits.Models[findModel];
                        m_cm = Corrections.Models[findModel];
                    }

                    #endregion
                    #region 昨日
                    List<double> Cor = new List<double>();
                    // A correction needs two rows in the correction table. Each column gives row 1
                    // minus row 0, for example 102 - 100 = 2. A cell that is not a number gives 0.
                    // With fewer rows an empty correction array is set.
                    if (m_cm.Rows.Count > 1)
                        for (int i = 0; i < m_cm.Columns.Count; i++)
                        {
                            double val = 0;
                            double v = 0;
                            Cor.Add(double.TryParse(m_cm.Rows[1][i].ToString(), out val) && double.TryParse(m_cm.Rows[0][i].ToString(), out v) ? val - v : 0);
                        }
                    data.SetCorrection(Cor.ToArray());
                    double[] realData = data.RealData;
                    #endregion
                    // Live data reaches chartData only when the user is not picking chart data
                    // from the grids.
                    if (!UserSelect)
                    {
                        Dictionary<int, double[]> temp = new Dictionary<int, double[]>();
                        temp.Add(data.ModelID, realData);
                        chartData.Enqueue(temp);
                    }
                    // The label update delegate is built once and reused. BeginInvoke queues it on
                    // the UI thread without blocking the worker.
                    if (actUpdateCaption == null)
                        actUpdateCaption = new Action(delegate
                        {
                            label_Capacity.Text = Capacity.ToString();
                            // Zero capacity shows 100 percent instead of dividing by zero.
                            // Capacity 200 and NgCount 5 show 97.5%.
                            if (Capacity == 0) label_Yield.Text = "100%";
                            else
                            {
                                double yd = ((Capacity * 1.0 - NgCount) / Capacity) * 100;
                                label_Yield.Text = Math.Round(yd, 1).ToString() + "%";
                            }
                        });
                    this.BeginInvoke(actUpdateCaption);
                }
            }
        }

        /// <summary>
        /// Draws the percent deviation of each value from its INI template energy for one template.
        /// The title is set first and a final chart refresh comes last. Both are posted without
        /// waiting, while each point is drawn with a blocking Invoke.
        /// </summary>
        public void DisplayChart(int modelID, double[] YValues)
        {
            string val;
            double v;
            try
            {
                Action _actUpdateCaption = delegate
                {
                    this.chart1.Titles[0].Text = "模版" + modelID.ToString();

                };
                this.BeginInvoke(_actUpdateCaption);


                for (int index = 0, n = YValues.Count(); index < n; index++)
                {
                    // Reads the template energy for point index+1. A value that fails to convert
                    // ends the loop through the empty catch, and the remaining points are not
                    // drawn.
                    MyConfig.GetValue("模板" + modelID.ToString(), "焊点能量[" + (index + 1).ToString() + "]", out val);
                    v = Convert.ToDouble(val);

                    var o_high = Convert.ToDouble(this.toolLabel_High.Text);
                    var o_low = Convert.ToDouble(this.toolLabel_Low.Text);


                    // Deviation in percent. A value of 105 against a template of 100 gives 5.
                    var power = (YValues[index] - v) / v * 100;

                    #region MyRegion
                    Action _actUpdateChart = delegate
                    {
                        this.seriesData.Values.Clear();
                        // Energy-range view: template energies as the band, readings as points.
                        if (index == 0) { listTag.Clear(); listV.Clear(); dMin = 100 - o_low; dMax = 100 + o_high; }
                        listTag.Add(v); listV.Add(YValues[index]);
                        UpdateMaxMin(); AddData(modelID);

                        // The in-range test uses the two tool-label values directly as percent
                        // bounds below and above the template, with no division by 100 as in the
                        // sample branch.
                        if ((power >= -o_low) && (power <= o_high))
                        {
                            this.seriesData.Color = Color.Transparent;
                            this.seriesData.Add(power);
                            this.seriesData.Color = Color.LimeGreen;
                        }
                        else
                        {
                            this.seriesData.Color = Color.LimeGreen;
                            this.seriesData.Add(power);
                            this.seriesData.Color = Color.Transparent;
                        }
                        // The chart is redrawn per point only while no live data is waiting in
                        // chartData.
                        if (chartData.Count <= 0)
                        {
                            this.chart1.UpdateDataSeries();
                        }
                    };
                    this.Invoke(_actUpdateChart);
                    #endregion
                }

                // One final refresh is posted after all points so the chart shows the last state.
                _actUpdateCaption = delegate
                {
                    this.chart1.UpdateDataSeries();

                };
                this.BeginInvoke(_actUpdateCaption);
            }
            catch
            { }
        }

        /// <summary>
        /// Appends a coloured line to the message log. A newline is added when missing, so every
        /// message takes its own line. Invoke waits for the UI thread.
        /// </summary>
        private void AddMessage(string msg, Color color)
        {
            AddMessageInfo remote = new AddMessageInfo()
            {
                msg = msg,
                color = color,
                form = this
            };
            if (!remote.msg.EndsWith("\n")) remote.msg += "\n";
            this.Invoke(new Action(remote.AppendMessage));
        }
        #endregion

        /// <summary>
        /// Deletes every row of the Data table in the database. The grid is not reloaded here.
        /// </summary>
        private void button_ClearDatabase_Click(object sender, EventArgs e)
        {
            dataBaseEx_Data.Database.ReviseData(dataBaseEx_Data.DatabasePath, "delete from Data");
        }

        /// <summary>
        /// Double-clicking the chart hides or shows the second panel.
        /// </summary>
        private void chart1_DoubleClick(object sender, EventArgs e)
        {
            splitContainer_Main.Panel2Collapsed = !splitContainer_Main.Panel2Collapsed;
        }


        /// <summary>
        /// Redraws the chart from one grid row. The grid needs 模板号 and 焊点数量 columns with integer
        /// values, and its DataSource must be a BindingSource over a DataTable. Any failure is
        /// ignored.
        /// </summary>
        private void OnDataRowSelected(DataGridView grid, int index)
        {
            int ModelID = -1;
            int WeldPointCount = 0;

            try
            {
                if (index >= 0 && grid.Columns.Contains("模板号") && int.TryParse(grid.Rows[index].Cells["模板号"].Value.ToString(), out ModelID)
                    && grid.Columns.Contains("焊点数量") && int.TryParse(grid.Rows[index].Cells["焊点数量"].Value.ToString(), out WeldPointCount))
                {
                    // Looks the row up again by ID in the bound table to read its energy columns.
                    DataView source = new DataView(((DataTable)((BindingSource)grid.DataSource).DataSource));
                    source.RowFilter = String.Format("ID={0}", grid.Rows[index].Cells["ID"].Value);
                    DataTable data = source.ToTable();
                    List<double> dataValues = new List<double>();

                    if (data.Rows.Count > 0)
                    {
                        // Reads 焊点能量1 up to the stored point count. Missing or non-numeric cells
                        // are skipped, so the array passed on can be shorter than the count, and
                        // later values move up one place.
                        for (int i = 0; i < WeldPointCount; i++)
                        {
                            Double val = 0;
                            string colName = String.Format("焊点能量{0}", i + 1);
                            if (data.Columns.Contains(colName) && double.TryParse(data.Rows[0][colName].ToString(), out val))
                            {
                                dataValues.Add(val);
                            }
                        }
                    }
                    this.DisplayChart(ModelID, dataValues.ToArray());
                }
            }
            catch { }
        }
        /// <summary>
        /// Copies one template from the Model table into the INI file. sender carries the template
        /// number as a string and is put into the SQL unquoted, so it must be numeric.
        /// </summary>
        private void dataBaseEx_Model_LoadDataToConfigEvent(object sender, EventArgs e)
        {
            string ModelID = (string)sender;
            string sqlmodel = string.Format("select * from Model where [模板号]={0}", ModelID);
            DataTable dtb;
            dataBaseEx_Mod.Database.ReadData(dataBaseEx_Mod.DatabasePath, sqlmodel, out dtb);
            // When no row is found, nothing is written. Otherwise column 1 is the point count and
            // columns 2 onward become 焊点能量[1], [2] and so on, following the table's column order.
            if (dtb.Rows.Count > 0)
            {
                DataRow dr = dtb.Rows[0];
                MyConfig.WritePrivateProfileString("模板" + ModelID, "出光点数", dr[1].ToString(), MyConfig.IniFilePath);
                for (int i = 0; i < dr.ItemArray.Count() - 2; i++)
                {
                    MyConfig.WritePrivateProfileString("模板" + ModelID, "焊点能量[" + (i + 1) + "]", dr.ItemArray[i + 2].ToString(), MyConfig.IniFilePath);
                }
            }
        }

        /// <summary>
        /// Redraws the chart only when user selection is on and the row has just become selected.
        /// </summary>
        private void dataBaseEx_Data_DataGridRowStateChangedEvent(object sender, DataGridViewRowStateChangedEventArgs e)
        {
            if (UserSelect && e.StateChanged == DataGridViewElementStates.Selected && e.Row.Selected)
            {
                int selectedIndex = ((DataGridView)sender).Rows.IndexOf(e.Row);
                OnDataRowSelected(((DataGridView)sender), selectedIndex);
            }
        }

        /// <summary>
        /// Reloads the data grid from its current SQL.
        /// </summary>
        private void dataBaseEx_Data_RefreshDataButtonClickedEvent(object sender, EventArgs e)
        {
            dataBaseEx_Data.RefreshDataBySql();
        }

        /// <summary>
        /// The alarm grid does not check e.Row.Selected, so a change in the selection state of any
        /// row redraws the chart from that row.
        /// </summary>
        private void dataBaseEx_Alarm_DataGridRowStateChangedEvent(object sender, DataGridViewRowStateChangedEventArgs e)
        {
            if (UserSelect && e.StateChanged == DataGridViewElementStates.Selected)
            {
                int selectedIndex = ((DataGridView)sender).Rows.IndexOf(e.Row);
                OnDataRowSelected(((DataGridView)sender), selectedIndex);
            }
        }

        /// <summary>
        /// Reloads the alarm grid from its current SQL.
        /// </summary>
        private void dataBaseEx_Alarm_RefreshDataButtonClickedEvent(object sender, EventArgs e)
        {
            dataBaseEx_Alarm.RefreshDataBySql();
        }

        /// <summary>
        /// Fills the alarm grid with every Data row outside its template limits, using a DataView
        /// row filter instead of a database query.
        /// </summary>
        public void RefreshAlarmData()
        {
            DataView source = new DataView(dataBaseEx_Data.Data);
            string filter = string.Empty;

            for (int i = 0; i < m_models.Rows.Count; i++)
            {
                string filterbyModel = string.Empty;
                // Column 0 of m_models is the template number and column 1 the point count.
                // Limits.Models[i] must belong to the same row.
                int modelID = Convert.ToInt32(m_models.Rows[i][0]);
                int weldingPoint = Convert.ToInt32(m_models.Rows[i][1]);

                for (int n = 0; n < weldingPoint; n++)
                {
                    // Row 0 of a limits table is the upper limit and row 1 the lower one. A point
                    // adds a clause only when both rows exist.
                    if (Limits.Models[i].Rows.Count > 1)
                    {
                        double uplimit = Convert.ToDouble(Limits.Models[i].Rows[0][n]);
                        double downlimit = Convert.ToDouble(Limits.Models[i].Rows[1][n]);
                        filterbyModel += string.Format("焊点能量{0}<{1} or 焊点能量{0}>{2} or ", n + 1, downlimit, uplimit);
                    }
                }
                // Removes the trailing " or ". For template 3 with one point limited to 90 to 110,
                // the clause becomes "(模板号=3 and (焊点能量1<90 or 焊点能量1>110)) or ", and the outer
                // trailing " or " is removed after the loop.
                if (filterbyModel.Length > 4)
                {
                    filterbyModel = filterbyModel.Remove(filterbyModel.Length - 4);
                    filter += string.Format("(模板号={0} and ({1})) or ", modelID, filterbyModel);
                }

            }
            // When no template has limits, the filter stays empty and the alarm grid is left as it
            // was.
            if (filter.Length > 0)
            {
                filter = filter.Remove(filter.Length - 4);
                source.RowFilter = filter;
                source.Sort = "ID";
                dataBaseEx_Alarm.Data = source.ToTable();
                dataBaseEx_Alarm.RefreshDataBinding();
            }
        }
        /// <summary>
        /// When true, the chart follows grid selection and the worker stops queuing live readings
        /// for it.
        /// </summary>
        [Description("是否由用户自己选定图标显示的曲线数据来源")]
        public bool UserSelect { set; get; }



        /// <summary>
        /// Queries Data or Error, whichever radio button is checked, between two date-time points.
        /// Each point joins a day picker's short date with a time picker's long time inside Access
        /// # delimiters. Results come newest first.
        /// </summary>
        private void button_DateUpdate_Click(object sender, EventArgs e)
        {
            if (radioButton_Select.Checked)
            {
                this.dataBaseEx_Data.SQL = string.Format("select * from Data where [时间] between #{0} {1}# and #{2} {3}# order by ID desc", dateTimePicker_StartDay.Value.ToShortDateString(), dateTimePicker_StartTime.Value.ToLongTimeString(), dateTimePicker_EndDay.Value.ToShortDateString(), dateTimePicker_EndTime.Value.ToLongTimeString());
                dataBaseEx_Data.RefreshDataBySql();
                dataBaseEx_Data.RefreshDataBinding();
            }
            else if (radioButton_Err.Checked)
            {
                this.dataBaseEx_Alarm.SQL = string.Format("select * from Error where [时间] between #{0} {1}# and #{2} {3}# order by ID desc", dateTimePicker_StartDay.Value.ToShortDateString(), dateTimePicker_StartTime.Value.ToLongTimeString(), dateTimePicker_EndDay.Value.ToShortDateString(), dateTimePicker_EndTime.Value.ToLongTimeString());
                dataBaseEx_Alarm.RefreshDataBySql();
                dataBaseEx_Alarm.RefreshDataBinding();
            }
        }

        /// <summary>
        /// Sends the same date-range query as the date button to the chosen grid's Excel export.
        /// </summary>
        private void button_LoadToExcel_Click(object sender, EventArgs e)
        {
            string sql = "";
            if (radioButton_Select.Checked)
            {
                sql = string.Format("select * from Data where [时间] between #{0} {1}# and #{2} {3}# order by ID desc", dateTimePicker_StartDay.Value.ToShortDateString(), dateTimePicker_StartTime.Value.ToLongTimeString(), dateTimePicker_EndDay.Value.ToShortDateString(), dateTimePicker_EndTime.Value.ToLongTimeString());
                dataBaseEx_Data.LoadToExcel(sql);
            }
            else if (radioButton_Err.Checked)
            {
                sql = string.Format("select * from Error where [时间] between #{0} {1}# and #{2} {3}# order by ID desc", dateTimePicker_StartDay.Value.ToShortDateString(), dateTimePicker_StartTime.Value.ToLongTimeString(), dateTimePicker_EndDay.Value.ToShortDateString(), dateTimePicker_EndTime.Value.ToLongTimeString());
                dataBaseEx_Alarm.LoadToExcel(sql);
            }

        }

        /// <summary>
        /// Writes Message as ASCII followed by a carriage return to the serial port. It returns
        /// false on any exception and true otherwise.
        /// </summary>
        private bool ReviseData(string Message)
        {
            try
            {
                string sendstr = Message + "\r";
                byte[] outbyte = System.Text.ASCIIEncoding.ASCII.GetBytes(sendstr);
                serialPort_COM.Write(outbyte, 0, outbyte.Length);
            }
            catch { return false; }
            return true;
        }

        #region   激光器设置

        /// <summary>
        /// 确认工作模式
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            //设置工作模式
            dataBaseEx_Mod.ReadOnly = false;
            // Each mode sends 0x55 0x01 0x01, and byte 5 holds the mode: monitor leaves it as
            // InitMessageArray set it, teach writes 0x01, no-monitor 0x10 and oscilloscope 0x11.
            // The template grid becomes writable first, and only teach mode locks it again. Only
            // oscilloscope mode shows the amplitude label and box. The device confirms with reply
            // 0x01.
            if (this.radioButton_Normal.Checked)
            {
                CurWorkMode = Form1.WorkModel.监测模式;
                label_WorkMode.Text = "监测模式";
                label43.Visible = false;
                textBox11.Visible = false;
                try
                {
                    InitMessageArray();
                    m_TxHexMessage[0] = 0X55;
                    m_TxHexMessage[1] = 0X01;
                    m_TxHexMessage[2] = 0X01;
                    if (!SendHexData()) MessageBox.Show("发送失败", "错误");
                }
                catch { }
            }
            else if (this.radioButton_ACheck.Checked)
            {
                CurWorkMode = Form1.WorkModel.示教模式;
                label_WorkMode.Text = "示教模式";
                dataBaseEx_Mod.ReadOnly = true;
                label43.Visible = false;
                textBox11.Visible = false;
                try
                {
                    InitMessageArray();
                    m_TxHexMessage[0] = 0X55;
                    m_TxHexMessage[1] = 0X01;
                    m_TxHexMessage[2] = 0X01;
                    m_TxHexMessage[5] = 0X01;
                    if (!SendHexData()) MessageBox.Show("发送失败", "错误");
                }
                catch { }
            }
            else if (this.radioButton_UnMonitor.Checked)
            {
                CurWorkMode = Form1.WorkModel.不监测模式;
                label_WorkMode.Text = "不监测模式";
                label43.Visible = false;
                textBox11.Visible = false;
                try
                {
                    InitMessageArray();
                    m_TxHexMessage[0] = 0X55;
                    m_TxHexMessage[1] = 0X01;
                    m_TxHexMessage[2] = 0X01;
                    m_TxHexMessage[5] = 0X10;
                    if (!SendHexData()) MessageBox.Show("发送失败", "错误");
                }
                catch { }
            }
            else if (this.radioButton1.Checked)
            {
                CurWorkMode = Form1.WorkModel.示波器模式;
                label_WorkMode.Text = "示波器模式";
                label43.Visible = true;
                textBox11.Visible = true;
                try
                {
                    InitMessageArray();
                    m_TxHexMessage[0] = 0X55;
                    m_TxHexMessage[1] = 0X01;
                    m_TxHexMessage[2] = 0X01;
                    m_TxHexMessage[5] = 0X11;
                    if (!SendHexData()) MessageBox.Show("发送失败", "错误");
                }
                catch { }
            }
            else
            {
                MessageBox.Show("未知错误", "错误");
            }
        }

        /// <summary>
        /// 报警清除
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {

            // Sends 0x55 0x02 0x01. The device confirms with reply 0x02, which shows the
            // alarm-cleared message.
            try
            {
                InitMessageArray();
                m_TxHexMessage[0] = 0X55;
                m_TxHexMessage[1] = 0X02;
                m_TxHexMessage[2] = 0X01;
                if (!SendHexData()) MessageBox.Show("发送失败", "错误");
            }
            catch { }
        }


        /// <summary>
        /// 设置采样间隔
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            // Sends a frame with command byte 0x04 and byte 2 set to 1. No other bytes are set
            // here beyond what InitMessageArray leaves.
            try
            {
                InitMessageArray();
                m_TxHexMessage[0] = 0X55;
                m_TxHexMessage[1] = 0X04;
                m_TxHexMessage[2] = 0X01;
                if (!SendHexData()) MessageBox.Show("发送失败", "错误");
            }
            catch { }
        }

        #endregion
    }
    #endregion
}
