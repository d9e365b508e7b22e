/*
 * Backs the main window of the weld-energy monitor. Form1_Load reads the INI settings into text
 * boxes and per-template lists, points three database components at the same Energy.mdb with their
 * own queries, and loads them through InitData before connecting and starting the background
 * worker and the drawing thread. The chart methods share listTag (reference energies), listV
 * (measured energies) and the percentage limits dMin and dMax: UpdateMaxMin draws the allowed band
 * from the references, and AddData plots the measurements and tests each ratio against the band.
 * Selecting a template row rebinds the correction and limit grids, and Apply writes the templates
 * and all four per-template tables back in one call.
 */
using EnergyTest;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using _DatabaseEx;
using System.IO.Ports;
using System.Windows.Forms.DataVisualization.Charting;
using System.Net.Sockets;
using System.Timers;

namespace EnergyTest
{
    public partial class Form1 : Form
    {
        #region 数据缓冲区
        /// <summary>
        /// 发送命令
        /// </summary>
        byte[] m_TxHexMessage = new byte[10];
        /// <summary>
        /// Zeroes all ten bytes of the command buffer; it always returns 0.
        /// </summary>
        public int InitMessageArray()
        {
            for (int i = 0; i < 10; i++)
            {
                this.m_TxHexMessage[i] = 0;
            }
            return 0;
        }

        /// <summary>
        /// 接收命令
        /// </summary>
        byte[] m_RecvCmd = new byte[10];
        /// <summary>
        /// Zeroes the ten-byte receive-command buffer the same way and also always returns 0.
        /// </summary>
        public int InitRxCmdArray()
        {
            for (int i = 0; i < 10; i++)
            {
                this.m_RecvCmd[i] = 0;
            }
            return 0;
        }

        /// <summary>
        /// 接收数据
        /// </summary>
        byte[] m_RecvData = new byte[1024];
        /// <summary>
        /// This 64 KiB buffer is far larger than m_RecvData.
        /// </summary>
        byte[] m_ScopeData = new byte[1024 * 64];
        int m_iScopeLen = 0;

        int m_Rxlen = 0;
        bool m_bRecvingSample = false;
        bool m_bRecvingTrain = false;
        bool m_bRecvingScope = false;

        /// <summary>
        /// Each entry of Models is a per-template table: row 0 holds correction values and row 1
        /// real energies, as button_Apply_Click reads them.
        /// </summary>
        private EnergyParamCollection m_Correction = new EnergyParamCollection();
        public EnergyParamCollection Corrections
        {
            get { return m_Correction; }
            // Replacing the collection does not rebind the grids; bindingSource_Correction keeps
            // the old template table until the next row selection.
            set { m_Correction = value; }
        }
        /// <summary>
        /// Per-template limit tables, where button_Apply_Click takes row 0 as the upper limit and
        /// row 1 as the lower limit.
        /// </summary>
        private EnergyParamCollection m_Limit = new EnergyParamCollection();
        public EnergyParamCollection Limits
        {
            get { return m_Limit; }
            set { m_Limit = value; }
        }

        /// <summary>
        /// One row per template; button_Apply_Click uses column 0 as the template number and pairs
        /// row i with Corrections.Models[i] and Limits.Models[i].
        /// </summary>
        DataTable m_models = new DataTable();
         
        bool bR = false;

        MyAccess ma = new MyAccess();
        /// <summary>
        /// listV holds the measured energy per weld point and listTag the reference energy at the
        /// same index; AddData divides one by the other index by index.
        /// </summary>
        List<double> listV = new List<double>();
        List<double> listTag = new List<double>();
        
        /// <summary>
        /// Both limits are divided by 100 wherever they are used, so they act as percentages of the
        /// reference.
        /// </summary>
        double dMin = 95;
        double dMax = 105;
        public WorkModel CurWorkMode = WorkModel.监测模式;
        /// <summary>
        /// Read-only view of CurWorkMode; assigning the public field directly changes what this
        /// returns.
        /// </summary>
        public WorkModel _Model
        {
            get { return CurWorkMode; }
        }
        #endregion
        
        public Form1()
        {
            // The defaults below are set after InitializeComponent, because the controls exist
            // only from that call on.
            InitializeComponent();

            comboBoxCom.Text = "COM1";
            textBox_SampleInterval.Text = "1";
        }

        public string IP
        {
            get { return tbx_IP.Text; }
        }

        public int Port
        {
            // int.Parse throws FormatException when the port box is empty or not numeric, so read
            // this only after the box holds a number.
            get { return int.Parse(tbx_Port.Text); }
        }

        #region 画图
        public double dThresholdHigh = 5;
        public double dThresholdLow = 5;
        public int iSampleCycle = 1;
        public int iWeldPointCnt = 0;
        public int iCurFileNo;
        public bool finish = true;

        bool _bFlag = true;

        //更新上下限
        public void UpdateMaxMin()
        {
            // Series 0 is cleared first, so every reference in listTag is added again as a new
            // point rather than edited in place.
            chart1.Series[0].Points.Clear();

            for (int i = 0; i < listTag.Count; i++)
            {
                if (chart1.Series[0].Points.Count > i)
                {
                    // Each point is a range pair of lower and upper bound; with dMin 95 and dMax
                    // 105, a reference of 200 gives 190 and 210.
                    chart1.Series[0].Points[i].YValues = new double[] { listTag[i] * dMin / 100, listTag[i] * dMax / 100 };
                }
                else
                {
                    chart1.Series[0].Points.Add(new double[] { listTag[i] * dMin / 100, listTag[i] * dMax / 100 });
                }
            }
            // Invalidate makes the chart redraw with the new band.
            chart1.Invalidate();
        }

        //增加焊接能量
        public void AddData(object model)
        {
            // ltv collects one record: the template, a millisecond timestamp and then every
            // measured value in point order.
            List<object> ltv = new List<object>();

            bool bValue = false;

            ltv.Add(model);

            ltv.Add(DateTime.Now.ToString("HH:mm:ss:fff"));

            chart1.Series[1].Points.Clear();

            // listTag must have at least as many entries as listV, because each measurement is
            // divided by the reference at the same index.
            for (int i = 0; i < listV.Count(); i++)
            {
                chart1.Series[1].Points.Add(new double[] { listV[i] });
                ltv.Add(listV[i]);

                double d_min = dMin / 100;
                double d_max = dMax / 100;
                // Worked case: a measurement of 198 against a reference of 200 gives 0.99, which
                // lies inside 0.95 to 1.05 when dMin is 95 and dMax 105. A reference of 0 gives a
                // double infinity or NaN, not an exception; infinity counts as over the limit,
                // while NaN fails both comparisons.
                double d_Value = listV[i] / listTag[i];

                // The flag is OR-ed across the loop, so one point outside the band makes bValue
                // true for the whole weld.
                bValue |= d_Value < d_min | d_Value > d_max;
            }

            if (bValue)
            { 
            
            }

            // Only the measured series is rebuilt here; the limit band in series 0 is left as
            // UpdateMaxMin drew it.
            chart1.Invalidate();
        }

        #endregion

        #region 测试参数
        Queue<object> m_TestData = new Queue<object>();

        #endregion

        #region 数据库相关
        //初始化数据
        public void InitData()
        {
            // For each of the three components the order is connect, query, then bind, and
            // Form1_Load sets DatabasePath and SQL on all three before calling this.
            dataBaseEx_Data.ConnectDatabase();
            dataBaseEx_Data.RefreshDataBySql();
            dataBaseEx_Data.RefreshDataBinding();

            dataBaseEx_Alarm.ConnectDatabase();
            dataBaseEx_Alarm.RefreshDataBySql();
            dataBaseEx_Alarm.RefreshDataBinding();

            dataBaseEx_Mod.ConnectDatabase();
            dataBaseEx_Mod.RefreshDataBySql();
            dataBaseEx_Mod.RefreshDataBinding();
        }

        //读取模板及其校正、限值表
        public void InitModels()
        {
            // m_models is the Model table; for each of its rows Corrections.Models gets the
            // template's TestEnergy and RealEnergy rows and Limits.Models its HighLimit and
            // LowLimit rows, with empty cells where the database has none.
            string[] names = { "TestEnergy", "RealEnergy", "HighLimit", "LowLimit" };
            DataTable[] tbs = new DataTable[names.Length];
            ma.ReadData(dataBaseEx_Mod.DatabasePath, dataBaseEx_Mod.SQL, out m_models);
            m_models.TableName = "Model";
            for (int t = 0; t < names.Length; t++) ma.ReadData(dataBaseEx_Mod.DatabasePath, "select * from " + names[t], out tbs[t]);
            Corrections.Models.Clear();
            Limits.Models.Clear();
            foreach (DataRow model in m_models.Rows)
            {
                DataTable tbCorrection = CreatDataTable("Correction", Convert.ToInt32(model["焊点数量"]));
                DataTable tbLimit = CreatDataTable("Limit", tbCorrection.Columns.Count);
                for (int t = 0; t < names.Length; t++)
                {
                    DataTable tb = t < 2 ? tbCorrection : tbLimit;
                    DataRow[] found = tbs[t].Select("模板号=" + model["模板号"]);
                    tb.Rows.Add(tb.Columns.Cast<DataColumn>().Select(c => found.Length > 0 ? found[0][c.ColumnName] : DBNull.Value).ToArray());
                }
                Corrections.Models.Add(tbCorrection);
                Limits.Models.Add(tbLimit);
            }
            bindingSource_Model.DataSource = m_models;
        }

        #region 模拟测试

        private void button_Listen_Click(object sender, EventArgs e)
        {
            // Each click flips Testing, and the table setup below runs only when the click turns
            // it on.
            Testing = !Testing;

            if (Testing)
            {
                // Each column is added only if it is missing, because DataTable throws
                // DuplicateNameException on a repeated column name and the button can be toggled
                // many times.
                if (!m_tableTest.Columns.Contains("时间")) m_tableTest.Columns.Add(new DataColumn("时间"));
                if (!m_tableTest.Columns.Contains("模板号")) m_tableTest.Columns.Add(new DataColumn("模板号"));
                if (!m_tableTest.Columns.Contains("焊点数量")) m_tableTest.Columns.Add(new DataColumn("焊点数量"));
                bindingSource_EnergyData.DataSource = m_tableTest;
                dataGridView_EnergyData.DataSource = null; dataGridView_EnergyData.DataSource = bindingSource_EnergyData;
            }
        }

        /// <summary>
        /// Shown in the energy grid while testing; clearing keeps the columns and removes only the
        /// rows.
        /// </summary>
        private DataTable m_tableTest = new DataTable();
        private void button_Clear_Click(object sender, EventArgs e)
        {
            m_tableTest.Rows.Clear();
        }

        /// <summary>
        /// 创建焊点能量表
        /// </summary>
        /// <param name="name"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        private DataTable CreatDataTable(string name, int column)
        {
            DataTable tb = new DataTable(name);
            // Columns are numbered from 1, so a column count of 3 gives 焊点能量1 to 焊点能量3 and a count
            // of 0 gives a table with no columns.
            for (int i = 0; i < column; i++)
            {
                tb.Columns.Add(string.Format("焊点能量{0}", i + 1));
            }

            return tb;
        }
        #endregion

        #region 应用
        private void button_Apply_Click(object sender, EventArgs e)
        {
            List<DataTable> l_TablesToUpdate = new List<DataTable>();
            // The template table goes first in the batch handed to AutoUpdate, ahead of the four
            // tables built below.
            l_TablesToUpdate.Add(m_models);

            DataTable tbCorrectionAll = new DataTable();
            tbCorrectionAll.TableName = "TestEnergy";
            tbCorrectionAll.Columns.Add("模板号");
            // Every table is keyed on 模板号, so two templates with the same number make Rows.Add
            // throw ConstraintException.
            tbCorrectionAll.PrimaryKey = new DataColumn[] { tbCorrectionAll.Columns[0] };
            
            DataTable tbRealEnergy = new DataTable();
            tbRealEnergy.TableName = "RealEnergy";
            tbRealEnergy.Columns.Add("模板号");
            tbRealEnergy.PrimaryKey = new DataColumn[] { tbRealEnergy.Columns[0] };

            DataTable tbLimitHigh = new DataTable();
            tbLimitHigh.TableName = "HighLimit";
            tbLimitHigh.Columns.Add("模板号");
            tbLimitHigh.PrimaryKey = new DataColumn[] { tbLimitHigh.Columns[0] };

            DataTable tbLimitLow = new DataTable();
            tbLimitLow.TableName = "LowLimit";
            tbLimitLow.Columns.Add("模板号");
            tbLimitLow.PrimaryKey = new DataColumn[] { tbLimitLow.Columns[0] };

            // Corrections.Models and Limits.Models must hold at least m_models.Rows.Count tables,
            // each with two rows, or the indexing below throws.
            for (int i = 0; i < m_models.Rows.Count; i++)
            {
                for (int col = 0; col < Corrections.Models[i].Columns.Count; col++)
                {
                    // Columns form the union of names across all templates; a template with fewer
                    // columns leaves the extra cells of its row as DBNull.
                    if (!tbCorrectionAll.Columns.Contains(Corrections.Models[i].Columns[col].ColumnName))
                    {
                        tbCorrectionAll.Columns.Add(Corrections.Models[i].Columns[col].ColumnName);
                    }
                    if (!tbRealEnergy.Columns.Contains(Corrections.Models[i].Columns[col].ColumnName))
                    {
                        tbRealEnergy.Columns.Add(Corrections.Models[i].Columns[col].ColumnName);
                    }
                }
                List<object> lst_corr = new List<object>();
                List<object> lst_realE = new List<object>();

                lst_corr.Add(m_models.Rows[i][0]);
                // Values are placed by position after the template number, so every template table
                // must list its columns in the same order as the first one that added them.
                lst_corr.AddRange(Corrections.Models[i].Rows[0].ItemArray);
                tbCorrectionAll.Rows.Add(lst_corr.ToArray());

                lst_realE.Add(m_models.Rows[i][0]);
                // Row 1 of the same correction table supplies the real-energy row, so one template
                // table feeds two database tables.
                lst_realE.AddRange(Corrections.Models[i].Rows[1].ItemArray);
                tbRealEnergy.Rows.Add(lst_realE.ToArray());

                for (int col = 0; col < Limits.Models[i].Columns.Count; col++)
                {
                    if (!tbLimitHigh.Columns.Contains(Limits.Models[i].Columns[col].ColumnName))
                    {
                        tbLimitHigh.Columns.Add(Limits.Models[i].Columns[col].ColumnName);
                    }
                    if (!tbLimitLow.Columns.Contains(Limits.Models[i].Columns[col].ColumnName))
                    {
                        tbLimitLow.Columns.Add(Limits.Models[i].Columns[col].ColumnName);
                    }
                }
                List<object> lst_lh = new List<object>();
                List<object> lst_ll = new List<object>();

                lst_lh.Add(m_models.Rows[i][0]);
                // For limits, row 0 becomes the upper limit and row 1 the lower limit.
                lst_lh.AddRange(Limits.Models[i].Rows[0].ItemArray);
                tbLimitHigh.Rows.Add(lst_lh.ToArray());

                lst_ll.Add(m_models.Rows[i][0]);
                lst_ll.AddRange(Limits.Models[i].Rows[1].ItemArray);
                tbLimitLow.Rows.Add(lst_ll.ToArray());
            }

            // All five tables are passed in one call, and TableName is the only thing that tells
            // the four per-template tables apart. On failure, the component's last error text is
            // shown.
            if (!dataBaseEx_Data.Database.AutoUpdate(new DataTable[] { m_models, tbCorrectionAll, tbRealEnergy, tbLimitHigh, tbLimitLow }))
            {
                MessageBox.Show(dataBaseEx_Data.Database.m_strLastError);
            }
        }

        private void dataGridView_Model_RowStateChanged(object sender, DataGridViewRowStateChangedEventArgs e)
        {
            // The count checks keep a grid row without a matching template table, such as the
            // new-row line, from indexing past the collections.
            if (e.StateChanged == DataGridViewElementStates.Selected && Corrections.Models.Count > e.Row.Index && Limits.Models.Count > e.Row.Index)
            {
                // Both detail grids switch to the same index, so the correction and limit views
                // always show one template.
                bindingSource_Correction.DataSource = Corrections.Models[e.Row.Index];
                bindingSource_Limit.DataSource = Limits.Models[e.Row.Index];
                // Mono's grids make a new table's columns only when their DataSource is set again.
                dataGridView_Correction.DataSource = null; dataGridView_Correction.DataSource = bindingSource_Correction;
                dataGridView_Limit.DataSource = null; dataGridView_Limit.DataSource = bindingSource_Limit;
            }
        }

        #endregion

        #endregion

        #region 变量定义
        private bool b_NewCmdFlag;

        private string Model = "";
        private string strPort = "";
        private double K = 1;
        private string PollingInterval = "1";
        private string Ip = "";
        private string port = "";

        private string HEAD = "\u00FF\u00FF";
        private string END = "\u00FF\u00FE";

        List<byte> m_ComRead = new List<byte>();
        List<byte> m_List = new List<byte>();

        Queue<string> ReceiveComMessage = new Queue<string>();

        Queue<byte> RecvHexMessage = new Queue<byte>();
        string str1 = "";
        string str = "";
        
        private  object locker = new object();

        private int Is_Read_Finish = 0;

        private MyClient client = null;

        private string[] strRecieve_0X = null;
        private string Last_string = "";
        #endregion

        private void button_Tep_Click(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {
                toolStripStatusLabel3.ForeColor = Color.Red;
                toolStripStatusLabel3.Text = ex.Message;
            }
        }

        //TabPage
        private void tabControl1_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Each tab is painted only as its image stretched over the tab bounds; a tab with
            // ImageIndex -1 makes the image list indexer throw.
            TabPage currentTab = tabControl_Main.TabPages[e.Index];
            e.DrawBackground();  //绘制背景色

            e.DrawFocusRectangle();
            e.Graphics.DrawImage(imageList1.Images[currentTab.ImageIndex], e.Bounds);
        }

        //控件圆角设置
        public static void SetWindowRegion(Control bt, int nRadius = 3)
        {
            // The rectangle starts one pixel outside and is one pixel larger, so the clipped
            // region reaches the control's edge pixels.
            Rectangle rect = new Rectangle(-1, -1, bt.Width + 1, bt.Height+1);

            System.Drawing.Drawing2D.GraphicsPath FormPath = GetRoundedRectPath(rect, nRadius);

            // Setting Region clips drawing and mouse hits of the control to the rounded outline.
            bt.Region = new Region(FormPath);
        }

        public static System.Drawing.Drawing2D.GraphicsPath GetRoundedRectPath(Rectangle rect, int radius)
        {
            // The radius is used directly as the arc box size, so each corner is curved over
            // nRadius pixels rather than twice that.
            int diameter = radius;
            Rectangle arcRect = new Rectangle(rect.Location, new Size(diameter, diameter));

            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();

            // 左上角
            path.AddArc(arcRect, 180 + 5, 90);

            // 右上角
            arcRect.X = rect.Right - diameter;
            path.AddArc(arcRect, 270 + 5, 90);

            // 右下角
            arcRect.Y = rect.Bottom - diameter;
            path.AddArc(arcRect, 0 + 5, 90);

            // 左下角
            arcRect.X = rect.Left;
            arcRect.Width += 1;
            arcRect.Height += 1;
            path.AddArc(arcRect, 90 + 5, 90);

            // CloseFigure joins the last arc back to the first so the region is one closed shape.
            path.CloseFigure();
            return path;
        }


        //窗体加载
        private void Form1_Load(object sender, EventArgs e)
        {
            // Every GetValue call below reads from Config.ini in the program folder, so the path
            // must be set first.
            MyConfig.IniFilePath = Application.StartupPath + "\\Config.ini";
            MyConfig.GetValue("模式", "Model", out Model);

            MyConfig.GetValue("查询", "间隔", out PollingInterval);
            textBox_PollingInterval.Text = PollingInterval;
            MyConfig.GetValue("IP", "IP", out Ip);
            tbx_IP.Text = Ip;
            MyConfig.GetValue("端口", "端口号", out port);
            tbx_Port.Text = port;
            string strValue,strValueLow;
            // The same threshold strings fill both the status bar labels and the editing text
            // boxes.
            MyConfig.GetValue("阈值","上阈值",out strValue);
            MyConfig.GetValue("阈值", "下阈值", out strValueLow);
            toolLabel_High.Text = strValue;
            toolLabel_Low.Text = strValueLow;
            textBox_High.Text = strValue;
            textBox_Low.Text = strValueLow;
            // Templates are numbered 1 to 16. Each list holds the light-point count first and then
            // 64 point energies, 65 entries in all, stored in dicRead under the template number as
            // text.
            for (int iNo = 1; iNo <= 16; iNo++)
            {
                List<string> values = new List<string>();
                string strCount = "";
                MyConfig.GetValue("模板" + iNo.ToString(), "出光点数", out strCount);
                string strK = "";
                MyConfig.GetValue("补偿系数", "K值", out strK);
                textBox_k.Text = strK;
                K = Convert.ToDouble(textBox_k.Text);
                values.Add(strCount);
                for (int i = 1; i <= 64; i++)
                {
                    string strEnergy = "";
                    MyConfig.GetValue("模板" + iNo.ToString(), "焊点能量[" + i.ToString() + "]", out strEnergy);
                    values.Add(strEnergy);

                }

                // Dictionary.Add throws on a repeated key, so this loop can run only once per form
                // instance.
                dicRead.Add(iNo.ToString(), values);
                // This static reference is set to this form; setting it again on each pass has the
                // same effect as setting it once.
                EnergyParamCollection.WinForm.form = this;
            }
            string strPower = "";
            // Ten power-node readings fill the boxes labelled 10 to 100, reusing one string
            // variable for each read.
            MyConfig.GetValue("功率节点", "节点功率读数[1]", out strPower);
            textBox_10P.Text = strPower;
            MyConfig.GetValue("功率节点", "节点功率读数[2]", out strPower);
            textBox_20P.Text = strPower;
            MyConfig.GetValue("功率节点", "节点功率读数[3]", out strPower);
            textBox_30P.Text = strPower;
            MyConfig.GetValue("功率节点", "节点功率读数[4]", out strPower);
            textBox_40P.Text = strPower;
            MyConfig.GetValue("功率节点", "节点功率读数[5]", out strPower);
            textBox_50P.Text = strPower;
            MyConfig.GetValue("功率节点", "节点功率读数[6]", out strPower);
            textBox_60P.Text = strPower;
            MyConfig.GetValue("功率节点", "节点功率读数[7]", out strPower);
            textBox_70P.Text = strPower;
            MyConfig.GetValue("功率节点", "节点功率读数[8]", out strPower);
            textBox_80P.Text = strPower;
            MyConfig.GetValue("功率节点", "节点功率读数[9]", out strPower);
            textBox_90P.Text = strPower;
            MyConfig.GetValue("功率节点", "节点功率读数[10]", out strPower);
            textBox_100P.Text = strPower;

            string strCoef = "";
            // The ten correction coefficients follow the same pattern, with 系数[1] to 系数[10] going
            // into 10C to 100C.
            MyConfig.GetValue("校正系数", "系数[1]", out strCoef);
            textBox_10C.Text = strCoef;
            MyConfig.GetValue("校正系数", "系数[2]", out strCoef);
            textBox_20C.Text = strCoef;
            MyConfig.GetValue("校正系数", "系数[3]", out strCoef);
            textBox_30C.Text = strCoef;
            MyConfig.GetValue("校正系数", "系数[4]", out strCoef);
            textBox_40C.Text = strCoef;
            MyConfig.GetValue("校正系数", "系数[5]", out strCoef);
            textBox_50C.Text = strCoef;
            MyConfig.GetValue("校正系数", "系数[6]", out strCoef);
            textBox_60C.Text = strCoef;
            MyConfig.GetValue("校正系数", "系数[7]", out strCoef);
            textBox_70C.Text = strCoef;
            MyConfig.GetValue("校正系数", "系数[8]", out strCoef);
            textBox_80C.Text = strCoef;
            MyConfig.GetValue("校正系数", "系数[9]", out strCoef);
            textBox_90C.Text = strCoef;
            MyConfig.GetValue("校正系数", "系数[10]", out strCoef);
            textBox_100C.Text = strCoef;


            // All three database components share Energy.mdb beside the executable and differ only
            // in their queries.
            dataBaseEx_Data.DatabasePath = Application.StartupPath + "\\Energy.mdb";
            dateTimePicker_StartDay.Value = DateTime.Now.AddDays(-1);
            // The default query window starts one day back at the time picker's earliest time.
            dateTimePicker_StartTime.Value = dateTimePicker_StartTime.MinDate;
            // Measurements and alarms are listed newest first by ID, and templates by template
            // number ascending.
            dataBaseEx_Data.SQL = string.Format("select * from {0} order by {1} desc", "Data", "ID");

            dataBaseEx_Alarm.DatabasePath = Application.StartupPath + "\\Energy.mdb";
            dataBaseEx_Alarm.SQL = string.Format("select * from {0} order by {1} desc", "Error", "ID");

            dataBaseEx_Mod.DatabasePath = Application.StartupPath + "\\Energy.mdb";
            dataBaseEx_Mod.SQL = string.Format("select * from {0} order by {1} asc", "Model", "模板号");

            // InitData must follow the path and SQL settings above, because it connects and
            // queries with them.
            InitData();
            InitModels();

            splitContainer_Main.Panel2Collapsed = true;
            // Connecting and the button9 action run as part of loading by calling their click
            // handlers directly.
            btn_connect_Click(sender, e);
            button9_Click(sender, e);

            // RunWorkerAsync throws InvalidOperationException if the worker is already busy, so it
            // is started only here.
            backgroundWorker_Data.RunWorkerAsync();

            #region 控件初始化
            radioButton_Normal.Checked = true;
            radioButton_Select.Checked = true;

            toolLabel_Time.Text = DateTime.Now.ToString();
            #endregion


            #region 启动绘画线程
            // A background thread does not keep the process alive after the window closes.
            Thread thread = new Thread(() => DrawChart())
            {
                IsBackground = true
            };
            thread.Start();
            #endregion


            // The handler is attached last, so the initial load in InitData runs without it.
            dataBaseEx_Mod.LoadDataToConfigEvent += new LoadDataToConfigEventHandler(dataBaseEx_Model_LoadDataToConfigEvent);
        }

        Queue<Dictionary<int, double[]>> chartData = new Queue<Dictionary<int, double[]>>();
        private void serialPort_COM_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
        }

        #region 控件
        /// <summary>
        /// Control fields that the handlers above use; components holds the form's designer-created
        /// components.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private TabPage tabPage2;
        private TabPage tabPage3;
        private Chart chart1;
        private PictureBox pictureBox_Arlam;
        private Label label7;
        public TabControl tabControl_Main;
        private SaveFileDialog saveFileDialog;
        private TabPage tabPage4;
        private System.Windows.Forms.Timer timer1;
        private ImageList imageList1;
        private ToolStripContainer toolStripContainer1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel2;
        private ToolStripStatusLabel toolStripStatusLabel3;
        private TabPage tabPage1;
        private BindingSource bindingSource_EnergyData;
        private ContextMenuStrip contextMenuStrip_EnergyData;
        private ContextMenuStrip contextMenuStrip_EnergyParam;
        private ToolStripMenuItem 按比例增减ToolStripMenuItem;
        private ToolStripMenuItem 定值增减ToolStripMenuItem;
        private BindingSource bindingSource_Correction;
        private BindingSource bindingSource_Limit;
        private BindingSource bindingSource_Model;
        private DataBaseEx dataBaseEx_Data;
        private SerialPort serialPort_COM;
        private BackgroundWorker backgroundWorker_Data;
        private SplitContainer splitContainer_Main;
        private ToolStripContainer toolStripContainer_Main;
        private ToolStripMenuItem 复制ToolStripMenuItem;
        private ToolStripMenuItem 计算最大值并复制ToolStripMenuItem;
        private ToolStripMenuItem 计算最小值并复制ToolStripMenuItem;
        private ToolStripMenuItem 计算平均值并复制ToolStripMenuItem;
        private DataBaseEx dataBaseEx_Alarm;
        private System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.Timer timer3;
        private TabPage tabPage11;
        private TabControl tabControl_Setting;
        private TabPage tabPage7;
        private Button button_LoadToExcel;
        private TabPage tabPage5;
        private SplitContainer splitContainer_COM;
        private ComboBox comboBoxCom;
        private Label label1;
        private Button button_OpenCOM;
        private SplitContainer splitContainer6;
        private RichTextBox richTextBox_Recv;
        private SplitContainer splitContainer7;
        private Button button_Send;
        private TabPage tabPage10;
        private GroupBox groupBox1;
        private TextBox textBox_High;
        private Label label2;
        private Button button_ThresHold;
        private StatusStrip statusStrip2;
        private ToolStripStatusLabel toolStripStatusLabel4;
        private GroupBox groupBox17;
        private TextBox textBox_Version;
        private Label label19;
        private Button button10;
        private GroupBox groupBox11;
        private TextBox textBox_Template;
        private Label label4;
        private Label label5;
        private Button button4;
        private TextBox textBox_SampleInterval;
        private Button button3;
        private GroupBox groupBox10;
        private Button button1;
        private RadioButton radioButton_UnMonitor;
        private RadioButton radioButton_ACheck;
        private RadioButton radioButton_Normal;
        private TextBox textBox_Low;
        private Label label3;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripStatusLabel toolLabel_High;
        private ToolStripStatusLabel toolStripStatusLabel5;
        private ToolStripStatusLabel toolLabel_Low;
        private Label label9;
        private Label label10;
        private ToolStripStatusLabel toolStripStatusLabel6;
        private ToolStripStatusLabel toolStripStatusLabel7;
        private DataBaseEx dataBaseEx_Mod;
        private DateTimePicker dateTimePicker_StartDay;
        private DateTimePicker dateTimePicker_StartTime;
        private DateTimePicker dateTimePicker_EndTime;
        private Label label13;
        private Label label12;
        private DateTimePicker dateTimePicker_EndDay;
        private Button button_DateUpdate;
        private GroupBox groupBox2;
        private RadioButton radioButton_Err;
        private RadioButton radioButton_Select;
        private ToolStripStatusLabel toolLabel_Time;
        private Button button2;
        private GroupBox groupBox12;
        private TextBox textBox_History;
        private Label label23;
        private TextBox textBox_Result;
        private Label label22;
        private TextBox textBox_State;
        private Label label14;
        private Button button5;
        private Button button_OK;
        private Label label11;
        private TextBox textBox_k;
        private Button button_Research;
        private TextBox textBox_PollingInterval;
        private Label label15;
        private GroupBox groupBox3;
        private TextBox tbx_IP;
        private Label label16;
        private TextBox tbx_Port;
        private Label label17;
        private Button btn_connect;
        private RadioButton radioButton1;
        private Label label26;
        private Label label25;
        private Label label24;
        private Label label21;
        private Label label20;
        private Label label18;
        private TextBox textBox_Yield;
        private TextBox textBox_NgCnt;
        private TextBox textBox_ProductionCnt;
        private TextBox textBox_CT;
        private TextBox textBox_LaserPointCnt;
        private TextBox textBox_CurFileNo;
        private PictureBox pictureBox_OKNG;
        private Button button6;
        private Label label27;
        private Label label_WorkMode;
        private Label label6;
        private Label label_CurrentTip;
        private Label label_Capacity;
        private Label label8;
        private Label label_Yield;
        private Label label28;
        public ToolStripStatusLabel toolStripStatusLabel8;
        private TextBox textBox_Send;
        private ImageList imageList2;
        private Button button7;
        private Label label29;
        private Button button8;
        private Label label30;
        private Label label42;
        private Label label41;
        private Label label40;
        private Label label39;
        private Label label38;
        private Label label37;
        private Label label36;
        private Label label35;
        private Label label34;
        private Label label32;
        private Label label31;
        private TextBox textBox_100P;
        private TextBox textBox_90P;
        private TextBox textBox_80P;
        private TextBox textBox_70P;
        private TextBox textBox_60P;
        private TextBox textBox_50P;
        private TextBox textBox_40P;
        private TextBox textBox_30P;
        private TextBox textBox_20P;
        private TextBox textBox_10P;
        private TextBox textBox11;
        private Label label43;
        private Label label33;
        private Label label44;
        private Label label46;
        private TextBox textBox_10C;
        private TextBox textBox_100C;
        private TextBox textBox_20C;
        private TextBox textBox_90C;
        private TextBox textBox_30C;
        private TextBox textBox_80C;
        private TextBox textBox_40C;
        private TextBox textBox_70C;
        private TextBox textBox_50C;
        private TextBox textBox_60C;
        private Button button9;
        private Chart chart2;
        private Button button11;
        private Label label49;
        private Button button12;
        private RadioButton radioButton_Energy;
        private RadioButton radioButton_EnergyRange;
        private Button button13;
        private Button button_DeleteSqlTable;
        #endregion
    }
}
