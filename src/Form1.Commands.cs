/*
 * Windows Forms event handlers that turn button clicks and timer ticks into fixed-size command
 * frames for a TCP-connected device, and turn data received from it into chart points. Each
 * outgoing command fills the shared m_TxHexMessage buffer after InitMessageArray, with 0x55 in
 * byte 0 and a command code in byte 1, then sends the whole buffer through SendHexData.
 * SendHexData reports failure as false instead of throwing. Incoming chunks arrive in
 * client_RecieveData: 10-byte chunks go to m_RecvCmd, scope bytes pile up in m_ScopeData until
 * InitSeries_3 plots them, and other chunks go to m_RecvData. Thresholds, the K value, connection
 * settings and the ten-point calibration table live in an INI file through MyConfig. The
 * calibration table can also be pushed to the device as a header frame followed by ten row frames.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using System.Net;
using System.Net.Sockets;
using System.Threading;



using System.Data.OleDb;


namespace EnergyTest
{
    public partial class Form1 : Form
    {
        //采样间隔设定
        private void button4_Click(object sender, EventArgs e)
        {
            // Sends command 0x03 carrying the sample interval as a 4-byte big-endian integer. Any
            // exception, such as non-numeric text failing Convert.ToInt32, is swallowed, and then
            // nothing is sent.
            try
            {
                // An empty box and a negative value are both replaced by "1" and written back to
                // the box, so the user sees the value that was actually sent.
                if (textBox_SampleInterval.Text == "")
                {
                    textBox_SampleInterval.Text = "1";
                }
                if (Convert.ToInt32(textBox_SampleInterval.Text) < 0)
                {
                    textBox_SampleInterval.Text = "1";
                }
                int c = Convert.ToInt32(textBox_SampleInterval.Text);
                // BitConverter returns the bytes least significant first on Windows, so they are
                // copied in reverse to send the most significant byte first: 1000 (0x000003E8)
                // gives the bytes E8 03 00 00 and the frame 55 03 00 00 03 E8.
                byte[] bytes = BitConverter.GetBytes(c);

                InitMessageArray();
                m_TxHexMessage[0] = 0x55;
                m_TxHexMessage[1] = 0x03;
                m_TxHexMessage[2] = bytes[3];
                m_TxHexMessage[3] = bytes[2];
                m_TxHexMessage[4] = bytes[1];
                m_TxHexMessage[5] = bytes[0];

                if (!SendHexData())
                {
                    MessageBox.Show("发送失败", "错误");
                }
            }

            catch
            {
            }
        }

        //状态栏信息定时
        private void timer2_Tick(object sender, EventArgs e)
        {
            // One-shot timer: it turns itself off on the first tick, so toolStripStatusLabel4 is
            // blanked once after each time the timer is started.
            timer2.Enabled = false;
            toolStripStatusLabel4.Text = "";
        }
        private void timer3_Tick(object sender, EventArgs e)
        {
            // Each tick sends two frames, 0x07 and then 0x0A, with a 100 ms pause after each. The
            // pauses run on the UI thread, so the form stalls about 200 ms per tick. A failed
            // first send stops timer3 and resets the button image, but the 0x0A frame is still
            // attempted in the same tick.
            InitMessageArray();
            m_TxHexMessage[0] = 0x55;
            m_TxHexMessage[1] = 0x07;
            if (!SendHexData())
            {
                timer3.Enabled = false;
                button5.BackgroundImage = EnergyTest.Properties.Resources.开始;
                MessageBox.Show("发送失败", "错误");
            }
            Thread.Sleep(100);

            InitMessageArray();
            m_TxHexMessage[0] = 0x55;
            m_TxHexMessage[1] = 0x0A;
            if (!SendHexData())
            {
                timer3.Enabled = false;
                MessageBox.Show("发送失败", "错误");
            }
            Thread.Sleep(100);
        }
        //初始化数据表的数据窗口
        private void button14_Click_1(object sender, EventArgs e)
        {
            // Adds 128 text columns to the Data table, interleaved per point: 焊点能量1, 能量波动1, 焊点能量2,
            // 能量波动2, and so on up to 64.
            for (int i = 0; i < 64; i++)
            {
                string _strsql = string.Format("alter table Data add {0} varchar(255)", "焊点能量" + (i + 1));
                dataBaseEx_Data.AddSql(_strsql);


                string _strsql2 = string.Format("alter table Data add {0} varchar(255)", "能量波动" + (i + 1));
                dataBaseEx_Data.AddSql(_strsql2);
            }
        }
        //阈值
        private void button_ThresHold_Click(object sender, EventArgs e)
        {

            // The text is stored and mirrored to the status bar exactly as typed. Only the
            // KeyPress filters on these boxes limit its content.
            MyConfig.WritePrivateProfileString("阈值", "上阈值", textBox_High.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("阈值", "下阈值", textBox_Low.Text, MyConfig.IniFilePath);
            toolLabel_High.Text = textBox_High.Text;
            toolLabel_Low.Text = textBox_Low.Text;
        }

        //时间定时
        private void timer1_Tick(object sender, EventArgs e)
        {
            toolLabel_Time.Text = DateTime.Now.ToString();
        }

        //查询版本
        private void button10_Click(object sender, EventArgs e)
        {
            try
            {
                // Command 0x0D has no payload. Bytes 2 onward keep whatever InitMessageArray
                // leaves in them.
                InitMessageArray();
                m_TxHexMessage[0] = 0x55;
                m_TxHexMessage[1] = 0x0D;
                if (!SendHexData())
                {
                    MessageBox.Show("发送失败", "错误");
                }
            }

            catch
            {
            }
        }
        //初始化数据模型的数据窗口
        private void button2_Click_1(object sender, EventArgs e)
        {
            // Adds only the 64 焊点能量 columns to the Model table, with no 能量波动 columns.
            for (int i = 0; i < 64; i++)
            {
                string _strsql = string.Format("alter table Model add {0} varchar(255)", "焊点能量" + (i + 1));
                dataBaseEx_Data.AddSql(_strsql);
            }
        }
        //选中行
        private void dataBaseEx_Mod_DataGridRowStateChangedEvent(object sender, DataGridViewRowStateChangedEventArgs e)
        {
            // Acts only while UserSelect is true, and only when a row becomes selected. Other
            // state changes, deselection among them, are ignored.
            if (UserSelect)
            {
                if (e.StateChanged == DataGridViewElementStates.Selected)
                {
                    int RowIndex = ((DataGridView)sender).Rows.IndexOf(e.Row);
                    OnDataRowSelected((DataGridView)sender, RowIndex);
                }
            }

        }

        //刷新按钮
        private void dataBaseEx_Mod_RefreshDataButtonClickedEvent(object sender, EventArgs e)
        {
            dataBaseEx_Mod.RefreshDataBySql();
        }

        /// <summary>
        /// Rejects every key by default, then lets through the digits 0 to 9, backspace, and a dot
        /// that keeps the text a valid float.
        /// </summary>
        private void textBox_High_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
            if ((e.KeyChar >= '0' && e.KeyChar <= '9') || e.KeyChar == '\b')
            {
                e.Handled = false;
            }
            if (e.KeyChar == '.')
            {
                // The dot check looks at the current text plus the dot, not the caret position:
                // "12" + "." parses and is allowed, while "1.5" + "." fails to parse and is
                // blocked, which stops a second decimal point.
                if (textBox_High.Text.Length <= 0)
                    e.Handled = true; //小数点不能放在第一个
                else
                {
                    float f;
                    string OldText = textBox_High.Text + e.KeyChar.ToString();
                    if (float.TryParse(OldText, out f))
                    {
                        e.Handled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Same filter as textBox_High_KeyPress, applied to the lower threshold box.
        /// </summary>
        private void textBox_Low_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
            if ((e.KeyChar >= '0' && e.KeyChar <= '9') || e.KeyChar == '\b')
            {
                e.Handled = false;
            }
            if (e.KeyChar == '.')
            {
                if (textBox_Low.Text.Length <= 0)
                    e.Handled = true; //小数点不能放在第一个
                else
                {
                    float f;
                    string OldText = textBox_Low.Text + e.KeyChar.ToString();
                    if (float.TryParse(OldText, out f))
                    {
                        e.Handled = false;
                    }
                }
            }

        }

        //删除数据
        private void button2_Click_2(object sender, EventArgs e)
        {
            // The shared OleDb connection is closed before the prompt and reopened only on OK, so
            // after Cancel it stays closed when this handler returns.
            _DatabaseEx.MyAccess.odcConnection.Close();

            DialogResult dr = MessageBox.Show("你确定吗？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (dr == DialogResult.OK)
            {
                _DatabaseEx.MyAccess.odcConnection.Open();
                try
                {
                    // Deletes every row of Data and then every row of Error on the same
                    // connection. If the first delete throws, the second never runs and the
                    // message shown is the exception text.
                    String String_SQL = "delete * from Data";
                    //定义sql命令类对象 
                    OleDbCommand OleDbComm = new OleDbCommand(String_SQL, _DatabaseEx.MyAccess.odcConnection);
                    //执行修改
                    int count = OleDbComm.ExecuteNonQuery();

                    String_SQL = "delete * from Error";
                    //定义sql命令类对象 
                    OleDbComm = new OleDbCommand(String_SQL, _DatabaseEx.MyAccess.odcConnection);
                    //执行修改
                    int count2 = OleDbComm.ExecuteNonQuery();
                    //判断修改是否成功 
                    if (count >= 1 && count2 >= 1)
                    {
                        // The success box appears only when both deletes removed at least one row.
                        // If either table was already empty, nothing is shown at all.
                        MessageBox.Show("清空成功！");
                    }


                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }

        }

        //启动按钮
        private void button5_Click_1(object sender, EventArgs e)
        {
            // _bFlag true means the idle state: a press switches to the running look (暂停 image,
            // green), clears the flag and enables timer3. It disables timer3 when returning to the
            // idle state.
            if (_bFlag)
            {
                timer3.Enabled = true;
                button5.BackgroundImage = EnergyTest.Properties.Resources.暂停;
                button5.BackColor = Color.LimeGreen;
                _bFlag = false;

            }
            else
            {
                timer3.Enabled = false;
                button5.BackgroundImage = EnergyTest.Properties.Resources.开始;
                button5.BackColor = Color.White;
                _bFlag = true;

            }
        }
        //启动按钮
        private void button6_Click(object sender, EventArgs e)
        {
            // Shares the start/stop toggle with button5.
            button5_Click_1(sender, e);
        }
        //k值
        private void button_OK_Click(object sender, EventArgs e)
        {
            try
            {
                // Stores the K value as text without validation. Any write error is swallowed.
                MyConfig.WritePrivateProfileString("补偿系数", "K值", textBox_k.Text, MyConfig.IniFilePath);
            }
            catch
            {

            }
        }
        //应用到下位机
        private void button_Research_Click(object sender, EventArgs e)
        {


            try
            {
                // The interval is saved to the INI before parsing, so text that Convert.ToInt32
                // rejects is still stored, while the exception is swallowed and no frame is sent.
                MyConfig.WritePrivateProfileString("查询", "间隔", textBox_PollingInterval.Text, MyConfig.IniFilePath);
                int c = Convert.ToInt32(textBox_PollingInterval.Text);
                byte[] bytes = BitConverter.GetBytes(c);

                InitMessageArray();
                m_TxHexMessage[0] = 0x55;
                m_TxHexMessage[1] = 0x20;
                m_TxHexMessage[2] = 1;
                // Byte 2 is fixed at 1, so only the low three bytes of the interval fit, most
                // significant first: 300 (0x00012C) becomes 00 01 2C. Values from 16,777,216 up
                // lose their top byte.
                m_TxHexMessage[3] = bytes[2];
                m_TxHexMessage[4] = bytes[1];
                m_TxHexMessage[5] = bytes[0];

                // Bytes 6 to 9 are zeroed explicitly, independent of what InitMessageArray leaves
                // in them.
                m_TxHexMessage[6] = 0x00;
                m_TxHexMessage[7] = 0x00;
                m_TxHexMessage[8] = 0x00;
                m_TxHexMessage[9] = 0x00;

                if (!SendHexData())
                {
                    MessageBox.Show("参数下发失败", "错误");
                    return;
                }
            }

            catch
            {
            }
        }
        //连接按钮
        private void btn_connect_Click(object sender, EventArgs e)
        {
            // The button caption doubles as the connection state: "连接" means disconnected and "断开"
            // means connected.
            if (btn_connect.Text == "连接")
            {
                // A new MyClient with fresh event subscriptions is created on every connect
                // attempt.
                client = new MyClient();
                client.Information += new MyClient.InformationEventHandler(client_Information);
                client.RecieveData += new MyClient.RecieveDataEventHandler(client_RecieveData);

                // The connection is checked once, after a fixed 3-second sleep on the UI thread.
                // If _bIsConnected is not yet true by then, the caption stays "连接" and no 0x0C
                // frame is sent.
                client.Connect(new IPEndPoint(IPAddress.Parse(IP), Port));
                Thread.Sleep(3000);
                if (client._bIsConnected)
                {
                    btn_connect.Text = "断开";
                }
                if (client._bIsConnected)
                {

                    InitMessageArray();
                    m_TxHexMessage[0] = 0x55;
                    m_TxHexMessage[1] = 0x0C;

                    if (!SendHexData())
                    {
                        MessageBox.Show("发送失败", "错误");
                        button5.BackgroundImage = EnergyTest.Properties.Resources.开始;
                    }

                }
            }
            else if (btn_connect.Text == "断开")//断开连接
            {
                // The caption and status change only when Disconnect reports success. Otherwise
                // the form still shows the connected state.
                if (client.Disconnect())
                {
                    btn_connect.Text = "连接";
                    toolStripStatusLabel8.Text = "断开连接！";
                    toolStripStatusLabel8.ForeColor = System.Drawing.Color.Red;
                    AddMessage("已断开连接", Color.Red);
                }
            }
            // The IP and port boxes are saved after either branch, whether or not the connect or
            // disconnect succeeded.
            MyConfig.WritePrivateProfileString("IP", "IP", tbx_IP.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("端口", "端口号", tbx_Port.Text, MyConfig.IniFilePath);
        }
        //解析报文

        private void client_RecieveData(Byte[] byts, int num)// RecieveDataEventHandler
        {

            // A chunk of exactly 10 bytes is always treated as a command frame, even during scope
            // capture. It also resets m_Rxlen to 0, so a partly captured scope buffer is written
            // over from the start.
            if (num == 10)
            {
                b_NewCmdFlag = true;
                m_Rxlen = 0;
                for (int i = 0; i < num; i++)
                    m_RecvCmd[i] = byts[i];
                AnalyzeComMessage();
            }
            else
            {
                if (num >= 4)
                {
                    // For any other chunk of 4 bytes or more, the last command copy in m_RecvCmd
                    // is zeroed before the chunk is routed.
                    for (int i = 0; i < 10; i++)
                        m_RecvCmd[i] = 0;
                    // This method only ends scope capture and never starts it, so m_bRecvingScope
                    // and m_iScopeLen must be set before scope bytes arrive.
                    if (m_bRecvingScope)
                    {
                        // Appends as much of the chunk as still fits: with a 1000-byte
                        // m_ScopeData, m_Rxlen at 995 and a 20-byte chunk, 5 bytes are copied and
                        // m_Rxlen becomes 1000.
                        int scopeCount = Math.Min(Math.Min(num, byts.Length), m_ScopeData.Length - m_Rxlen);
                        // If m_Rxlen has passed the buffer length, the remaining room is negative,
                        // and clamping it to 0 copies nothing instead of running the loop with a
                        // negative count.
                        if (scopeCount < 0)
                            scopeCount = 0;
                        for (int i = 0; i < scopeCount; i++)
                        {
                            m_ScopeData[m_Rxlen + i] = byts[i];
                        }
                        m_Rxlen += scopeCount;
                    }
                    else
                    {
                        // Non-scope data is copied from index 0 each time, up to the size of
                        // m_RecvData, and parsed at once. Chunks are not joined, and the early
                        // return skips the scope completion check.
                        int dataCount = Math.Min(Math.Min(num, byts.Length), m_RecvData.Length);
                        for (int i = 0; i < dataCount; i++)
                            m_RecvData[i] = byts[i];
                        AnalyzeComMessage();

                        return;
                    }
                }
                // The completion check also runs for chunks shorter than 4 bytes, which append
                // nothing. Capture ends when m_iScopeLen bytes have arrived or the buffer is full,
                // whichever comes first.
                if (m_bRecvingScope)
                {
                    if (m_Rxlen >= m_iScopeLen || m_Rxlen >= m_ScopeData.Length)
                    {
                        m_bRecvingScope = false;
                        InitSeries_3();
                    }
                }
            }
        }

        private void InitSeries_3()
        {
            // Invoke runs the redraw on the UI thread and makes the caller wait until it has
            // finished, so no new chunk is handled while the points are being added.
            this.Invoke(new Action(
                                                       () =>
                                                       {
                                                           chart1.Series[2].Points.Clear();

                                                           // The X step is the scope length over 6, rounded to
                                                           // three decimals: with m_iScopeLen 600, kt is 100
                                                           // and points fall at x = 0, 100, 200 and so on. Each
                                                           // Y value is a raw byte from 0 to 255.
                                                           double kt = Math.Round((double)m_iScopeLen / 6, 3);
                                                           // The plot never reads past m_ScopeData, even when
                                                           // m_iScopeLen is larger than the buffer.
                                                           int scopeLen = Math.Min(m_iScopeLen, m_ScopeData.Length);
                                                           for (int i = 0; i < scopeLen; i++)
                                                           {
                                                               chart1.Series[2].Points.AddXY(i * kt, m_ScopeData[i]);
                                                           }
                                                       }));
        }
        /// <summary>
        /// Sends text rather than bytes. The parameter shares its name with the byte buffer field
        /// but hides it, so the field is neither read nor changed here. Any exception becomes
        /// false.
        /// </summary>
        public bool SendData(String m_TxHexMessage)
        {
            try
            {
                client.Send(client.CurrentSocket, m_TxHexMessage);

                return true;
            }
            catch
            {
                return false;
            }


        }

        /// <summary>
        /// Sends the whole m_TxHexMessage buffer, so every caller must fill the buffer just before
        /// calling. Any exception from the client, whatever its cause, becomes false.
        /// </summary>
        public bool SendHexData()
        {
            try
            {
                client.SendByte(client.CurrentSocket, m_TxHexMessage);

                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Forwards status text and colour from the client to AddMessage.
        /// </summary>
        private void client_Information(string strMsg, System.Drawing.Color color)
        {
            AddMessage(strMsg, color);

        }


        /// <summary>
        /// These mode handlers do not look at Checked, so each runs both when its button is checked
        /// and when it is unchecked. ChartAreas[0] is shown for every mode except 示波器模式.
        /// </summary>
        private void radioButton_Normal_CheckedChanged(object sender, EventArgs e)
        {
            CurWorkMode = WorkModel.监测模式;
            chart1.ChartAreas[1].Visible = false;
            chart1.ChartAreas[0].Visible = true;
        }

        private void radioButton_ACheck_CheckedChanged(object sender, EventArgs e)
        {
            CurWorkMode = WorkModel.示教模式;
            chart1.ChartAreas[1].Visible = false;
            chart1.ChartAreas[0].Visible = true;
        }

        private void radioButton_UnMonitor_CheckedChanged(object sender, EventArgs e)
        {
            CurWorkMode = WorkModel.不监测模式;
            chart1.ChartAreas[1].Visible = false;
            chart1.ChartAreas[0].Visible = true;
        }

        /// <summary>
        /// Only the 示波器模式 option shows ChartAreas[1] and hides ChartAreas[0].
        /// </summary>
        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            CurWorkMode = WorkModel.示波器模式;
            chart1.ChartAreas[0].Visible = false;
            chart1.ChartAreas[1].Visible = true;
        }

        //工作模式
        private void button6_Click_1(object sender, EventArgs e)
        {
            // The grid is made editable first, and only the 示教模式 branch below sets it read-only
            // again.
            dataBaseEx_Mod.ReadOnly = false;
            // label43 and textBox11 follow the mode before it is switched, so they show when the
            // cycle leaves 不监测模式 for 示波器模式.
            if (CurWorkMode == WorkModel.不监测模式)
            {
                label43.Visible = true;
                textBox11.Visible = true;
            }
            else
            {
                label43.Visible = false;
                textBox11.Visible = false;
            }

            // Every series is cleared before the mode frame is sent, even if the send then fails.
            for (int k = 0; k < chart1.Series.Count; k++)
            {
                chart1.Series[k].Points.Clear();
            }

            // Each press sends command 0x01 with byte 2 set to 1, and byte 5 chosen by the current
            // mode. It then moves one step along the cycle 监测 → 示教 → 不监测 → 示波器 → 监测.
            if (CurWorkMode == WorkModel.监测模式)
            {
                try
                {
                    InitMessageArray();
                    m_TxHexMessage[0] = 0x55;
                    m_TxHexMessage[1] = 0x01;
                    m_TxHexMessage[2] = 1;
                    // Byte 5 is 1 when leaving 监测模式. A failed send returns without changing the
                    // mode.
                    m_TxHexMessage[5] = 1;

                    if (!SendHexData())
                    {
                        MessageBox.Show("发送失败", "错误");
                        return;
                    }
                    else
                    {
                        CurWorkMode = WorkModel.示教模式;
                        label_WorkMode.Text = "示教模式";
                        // 显示曲线
                        chart1.ChartAreas[1].Visible = false;
                        chart1.ChartAreas[0].Visible = true;
                    }
                }
                catch
                {
                }
            }
            else if (CurWorkMode == WorkModel.示教模式)
            {
                try
                {
                    dataBaseEx_Mod.ReadOnly = true;
                    InitMessageArray();
                    m_TxHexMessage[0] = 0x55;
                    m_TxHexMessage[1] = 0x01;
                    m_TxHexMessage[2] = 1;
                    // Byte 5 is 0x10 when leaving 示教模式. A failed send returns without changing the
                    // mode.
                    m_TxHexMessage[5] = 0x10;

                    if (!SendHexData())
                    {
                        MessageBox.Show("发送失败", "错误");
                        return;
                    }
                    CurWorkMode = WorkModel.不监测模式;
                    label_WorkMode.Text = "不监测模式";
                    // 显示曲线
                    chart1.ChartAreas[1].Visible = false;
                    chart1.ChartAreas[0].Visible = true;
                }
                catch
                {
                }
            }
            else if (CurWorkMode == WorkModel.不监测模式)
            {
                try
                {
                    InitMessageArray();
                    m_TxHexMessage[0] = 0x55;
                    m_TxHexMessage[1] = 0x01;
                    m_TxHexMessage[2] = 1;
                    // Byte 5 is 0x11 when leaving 不监测模式.
                    m_TxHexMessage[5] = 0x11;

                    if (!SendHexData())
                    {
                        MessageBox.Show("发送失败", "错误");
                    }
                    else
                    {
                        CurWorkMode = WorkModel.示波器模式;
                        label_WorkMode.Text = "示波器模式";
                        //显示曲线
                        chart1.ChartAreas[0].Visible = false;
                        chart1.ChartAreas[1].Visible = true;
                    }


                }
                catch
                {
                }
            }
            else if (CurWorkMode == WorkModel.示波器模式)
            {
                try
                {
                    InitMessageArray();
                    m_TxHexMessage[0] = 0x55;
                    m_TxHexMessage[1] = 0x01;
                    // Byte 5 is not written in this branch, so it keeps whatever InitMessageArray
                    // leaves in it.
                    m_TxHexMessage[2] = 1;

                    if (!SendHexData())
                    {
                        MessageBox.Show("发送失败", "错误");
                    }
                    else
                    {
                        CurWorkMode = WorkModel.监测模式;
                        label_WorkMode.Text = "监测模式";
                        //显示曲线
                        chart1.ChartAreas[1].Visible = false;
                        chart1.ChartAreas[0].Visible = true;
                    }
                }
                catch
                {
                }
            }
        }

        //原始读数界面按键事件
        private void button7_Click(object sender, EventArgs e)
        {
            // Sets the raw-reading text buffer to null.
            strRecieve_0X = null;
        }

        private void button8_Click(object sender, EventArgs e)
        {
            // After confirmation, sends command 0x06 with byte 2 set to 1. Nothing is sent on
            // Cancel.
            DialogResult dr = MessageBox.Show("确定清除计数值吗？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (dr == DialogResult.OK)
            {
                InitMessageArray();
                m_TxHexMessage[0] = 0x55;
                m_TxHexMessage[1] = 0x06;
                m_TxHexMessage[2] = 1;

                if (!SendHexData())
                {
                    MessageBox.Show("发送失败", "错误");
                }
            }
        }


        private void button11_Click(object sender, EventArgs e)
        {
            // Replaces all twenty calibration boxes with the stored INI values, ten from section
            // 功率节点 and ten from section 校正系数, keyed [1] to [10].
            DialogResult dr = MessageBox.Show("重新加载会覆盖当前数据，是否继续？", "提示", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (dr == DialogResult.OK)
            {
                string strTemp;
                MyConfig.GetValue("功率节点", "节点功率读数[1]", out strTemp);
                textBox_10P.Text = strTemp;
                MyConfig.GetValue("功率节点", "节点功率读数[2]", out strTemp);
                textBox_20P.Text = strTemp;
                MyConfig.GetValue("功率节点", "节点功率读数[3]", out strTemp);
                textBox_30P.Text = strTemp;

                MyConfig.GetValue("功率节点", "节点功率读数[4]", out strTemp);
                textBox_40P.Text = strTemp;

                MyConfig.GetValue("功率节点", "节点功率读数[5]", out strTemp);
                textBox_50P.Text = strTemp;

                MyConfig.GetValue("功率节点", "节点功率读数[6]", out strTemp);
                textBox_60P.Text = strTemp;

                MyConfig.GetValue("功率节点", "节点功率读数[7]", out strTemp);
                textBox_70P.Text = strTemp;

                MyConfig.GetValue("功率节点", "节点功率读数[8]", out strTemp);
                textBox_80P.Text = strTemp;

                MyConfig.GetValue("功率节点", "节点功率读数[9]", out strTemp);
                textBox_90P.Text = strTemp;

                MyConfig.GetValue("功率节点", "节点功率读数[10]", out strTemp);
                textBox_100P.Text = strTemp;

                MyConfig.GetValue("校正系数", "系数[1]", out strTemp);
                textBox_10C.Text = strTemp;
                MyConfig.GetValue("校正系数", "系数[2]", out strTemp);
                textBox_20C.Text = strTemp;
                MyConfig.GetValue("校正系数", "系数[3]", out strTemp);
                textBox_30C.Text = strTemp;

                MyConfig.GetValue("校正系数", "系数[4]", out strTemp);
                textBox_40C.Text = strTemp;

                MyConfig.GetValue("校正系数", "系数[5]", out strTemp);
                textBox_50C.Text = strTemp;

                MyConfig.GetValue("校正系数", "系数[6]", out strTemp);
                textBox_60C.Text = strTemp;

                MyConfig.GetValue("校正系数", "系数[7]", out strTemp);
                textBox_70C.Text = strTemp;

                MyConfig.GetValue("校正系数", "系数[8]", out strTemp);
                textBox_80C.Text = strTemp;

                MyConfig.GetValue("校正系数", "系数[9]", out strTemp);
                textBox_90C.Text = strTemp;

                MyConfig.GetValue("校正系数", "系数[10]", out strTemp);
                textBox_100C.Text = strTemp;
            }
        }
        //参数应用到下位机
        private void button9_Click(object sender, EventArgs e)
        {

            //额定值
            double m_PICD = 0.8240000000000002;

            // Redraws series 1 of chart2 as a straight reference line: x = 1 to 10 and y =
            // 10·x·0.824, so 8.24, 16.48, and so on up to 82.4.
            chart2.Series[1].Points.Clear();
            for (int i = 0; i < 10; i++)
            {
                chart2.Series[1].Points.AddXY(i + 1, 10 * (i + 1) * m_PICD);
            }

            // All twenty boxes are saved before any of them is converted, so values that fail to
            // convert below are still stored.
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[1]", textBox_10P.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[2]", textBox_20P.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[3]", textBox_30P.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[4]", textBox_40P.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[5]", textBox_50P.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[6]", textBox_60P.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[7]", textBox_70P.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[8]", textBox_80P.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[9]", textBox_90P.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("功率节点", "节点功率读数[10]", textBox_100P.Text, MyConfig.IniFilePath);

            MyConfig.WritePrivateProfileString("校正系数", "系数[1]", textBox_10C.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("校正系数", "系数[2]", textBox_20C.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("校正系数", "系数[3]", textBox_30C.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("校正系数", "系数[4]", textBox_40C.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("校正系数", "系数[5]", textBox_50C.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("校正系数", "系数[6]", textBox_60C.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("校正系数", "系数[7]", textBox_70C.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("校正系数", "系数[8]", textBox_80C.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("校正系数", "系数[9]", textBox_90C.Text, MyConfig.IniFilePath);
            MyConfig.WritePrivateProfileString("校正系数", "系数[10]", textBox_100C.Text, MyConfig.IniFilePath);

            int[] m_iPICD = new int[10];
            // Each power reading is scaled by 16 and the fraction is cut off, as the calibration
            // calculation takes decimals: 50 becomes 800 (0x0320), and 50.5 becomes 808.
            m_iPICD[0] = (int)(16 * Convert.ToDouble(textBox_10P.Text));
            m_iPICD[1] = (int)(16 * Convert.ToDouble(textBox_20P.Text));
            m_iPICD[2] = (int)(16 * Convert.ToDouble(textBox_30P.Text));
            m_iPICD[3] = (int)(16 * Convert.ToDouble(textBox_40P.Text));
            m_iPICD[4] = (int)(16 * Convert.ToDouble(textBox_50P.Text));
            m_iPICD[5] = (int)(16 * Convert.ToDouble(textBox_60P.Text));
            m_iPICD[6] = (int)(16 * Convert.ToDouble(textBox_70P.Text));
            m_iPICD[7] = (int)(16 * Convert.ToDouble(textBox_80P.Text));
            m_iPICD[8] = (int)(16 * Convert.ToDouble(textBox_90P.Text));
            m_iPICD[9] = (int)(16 * Convert.ToDouble(textBox_100P.Text));


            int[] m_iPK = new int[10];

            // Coefficients are scaled by 1024 and the fraction is cut off: 1.25 becomes 1280
            // (0x0500), and 0.8 becomes 819.
            m_iPK[0] = (int)(1024 * Convert.ToDouble(textBox_10C.Text));
            m_iPK[1] = (int)(1024 * Convert.ToDouble(textBox_20C.Text));
            m_iPK[2] = (int)(1024 * Convert.ToDouble(textBox_30C.Text));
            m_iPK[3] = (int)(1024 * Convert.ToDouble(textBox_40C.Text));
            m_iPK[4] = (int)(1024 * Convert.ToDouble(textBox_50C.Text));
            m_iPK[5] = (int)(1024 * Convert.ToDouble(textBox_60C.Text));
            m_iPK[6] = (int)(1024 * Convert.ToDouble(textBox_70C.Text));
            m_iPK[7] = (int)(1024 * Convert.ToDouble(textBox_80C.Text));
            m_iPK[8] = (int)(1024 * Convert.ToDouble(textBox_90C.Text));
            m_iPK[9] = (int)(1024 * Convert.ToDouble(textBox_100C.Text));

            try
            {
                InitMessageArray();
                m_TxHexMessage[0] = 0x55;
                // The header frame, command 0x0E with bytes 2 to 5 set to 1, goes first. If it
                // fails, no table rows are sent.
                m_TxHexMessage[1] = 0x0E;
                m_TxHexMessage[2] = 1;
                m_TxHexMessage[3] = 1;
                m_TxHexMessage[4] = 1;
                m_TxHexMessage[5] = 1;

                if (!SendHexData())
                {
                    MessageBox.Show("校正表发送失败", "错误");
                    return;
                }
                else
                {
                    // This box is modal, so the ten row frames are sent only after the user closes
                    // it.
                    MessageBox.Show("校正表发送成功", "提示");

                }
            }

            catch
            {
            }

            System.Threading.Thread.Sleep(50);


            for (int m = 0; m < 10; m++)
            {
                try
                {
                    byte[] by_m_iPICD = BitConverter.GetBytes(m_iPICD[m]);
                    byte[] by_m_iPK = BitConverter.GetBytes(m_iPK[m]);
                    // Byte 3 carries the row number, 1 to 10, and only the low byte of m + 1 is
                    // used.
                    byte[] by_m_i = BitConverter.GetBytes(m + 1);
                    InitMessageArray();
                    m_TxHexMessage[0] = 0x55;
                    m_TxHexMessage[1] = 0x0F;
                    m_TxHexMessage[2] = 1;

                    m_TxHexMessage[3] = by_m_i[0];
                    // Only the low 16 bits of each scaled value are sent, most significant first:
                    // 800 is sent as 03 20. Above 65535, meaning a power reading above 4095 or a
                    // coefficient of 64 or more, the upper bits are lost.
                    m_TxHexMessage[4] = by_m_iPICD[1];
                    m_TxHexMessage[5] = by_m_iPICD[0];
                    m_TxHexMessage[6] = by_m_iPK[1];
                    m_TxHexMessage[7] = by_m_iPK[0];
                    m_TxHexMessage[8] = 0x00;
                    m_TxHexMessage[9] = 0x00;

                    // A failed row stops the remaining rows. An exception in a row is swallowed
                    // and the loop moves on to the next row.
                    if (!SendHexData())
                    {
                        MessageBox.Show("发送失败", "错误");
                        return;
                    }
                }

                catch
                {
                }
                // A 50 ms gap follows every frame, so the full table takes at least about half a
                // second plus the time the modal box stays open.
                System.Threading.Thread.Sleep(50);
            }


        }

        //校正表参数计算 按键
        private void button12_Click(object sender, EventArgs e)
        {
            if (textBox_10P.Text == "" | textBox_20P.Text == "" | textBox_30P.Text == "" | textBox_40P.Text == "" | textBox_50P.Text == "" | textBox_60P.Text == "" | textBox_70P.Text == "" | textBox_80P.Text == "" | textBox_90P.Text == "" | textBox_100P.Text == "")
            {
                MessageBox.Show("功率节点要全部填写", "错误");
                return;
            }

            double[] m_PI = new double[10];
            double[] m_PICG = new double[10];

            // The 100% reading is taken as the rated value, and target i is rated × (i+1) × 0.1.
            // With 200 at 100%, the targets are 20, 40, up to 200.
            double m_PICD = Convert.ToDouble(textBox_100P.Text);
            //额定值
            for (int i = 0; i < 10; i++)
            {
                m_PICG[i] = m_PICD * (i + 1) * 0.1;
            }


            // Each coefficient is target divided by measured reading: a 10% reading of 25 against
            // a target of 20 gives 0.800. The 100% coefficient always works out to 1.000, and a
            // zero reading gives an infinite or NaN value rather than an exception.
            m_PI[0] = m_PICG[0] / Convert.ToDouble(textBox_10P.Text);
            m_PI[1] = m_PICG[1] / Convert.ToDouble(textBox_20P.Text);
            m_PI[2] = m_PICG[2] / Convert.ToDouble(textBox_30P.Text);
            m_PI[3] = m_PICG[3] / Convert.ToDouble(textBox_40P.Text);
            m_PI[4] = m_PICG[4] / Convert.ToDouble(textBox_50P.Text);
            m_PI[5] = m_PICG[5] / Convert.ToDouble(textBox_60P.Text);
            m_PI[6] = m_PICG[6] / Convert.ToDouble(textBox_70P.Text);
            m_PI[7] = m_PICG[7] / Convert.ToDouble(textBox_80P.Text);
            m_PI[8] = m_PICG[8] / Convert.ToDouble(textBox_90P.Text);
            m_PI[9] = m_PICG[9] / Convert.ToDouble(textBox_100P.Text);


            // The results are only shown, rounded to three decimals. Nothing is saved or sent
            // until button9 is pressed.
            textBox_10C.Text = m_PI[0].ToString("#0.000");
            textBox_20C.Text = m_PI[1].ToString("#0.000");
            textBox_30C.Text = m_PI[2].ToString("#0.000");
            textBox_40C.Text = m_PI[3].ToString("#0.000");
            textBox_50C.Text = m_PI[4].ToString("#0.000");
            textBox_60C.Text = m_PI[5].ToString("#0.000");
            textBox_70C.Text = m_PI[6].ToString("#0.000");
            textBox_80C.Text = m_PI[7].ToString("#0.000");
            textBox_90C.Text = m_PI[8].ToString("#0.000");
            textBox_100C.Text = m_PI[9].ToString("#0.000");
        }


        /// <summary>
        /// Never returns: it polls chartData every 100 ms and draws each dequeued batch, one
        /// DisplayChart call per key/value pair. The thread that calls it is held for good.
        /// </summary>
        public void DrawChart()
        {
            while (true)
            {
                // An empty queue skips straight to the sleep, and only one batch is taken per 100
                // ms cycle.
                if (chartData.Count > 0)
                {
                    var chartDataUpdate = chartData.Dequeue();
                    foreach (var item in chartDataUpdate)
                    {
                        DisplayChart(item.Key, item.Value);
                    }
                }

                Thread.Sleep(100);
            }

        }



    }
}
