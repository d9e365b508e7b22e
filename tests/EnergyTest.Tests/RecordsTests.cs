/*
 * Tests that drive Form1 through FormHost, each starting the form with a port and an optional
 * setup action that writes Config.ini or an Energy.sql schema before loading. Each test clicks
 * buttons or calls handlers by name, then checks two things: Energy.mdb, read on its own through
 * MyAccess, and the DataBaseEx grids. Every control and grid access goes through host.Ui. The
 * helpers at the end work together: Sql writes through the Data grid, Rows and N read the file,
 * and Click shows a grid's tab before pressing its button.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using _DatabaseEx;
using Xunit;

namespace EnergyTest.Tests
{
    /// <summary>Records, templates, corrections and limits through Form1's handlers.</summary>
    public class RecordsTests
    {
        /// <summary>
        /// Path of the database the form uses; Rows reads it here, and the restart test copies it
        /// so the second form starts with the first form's data.
        /// </summary>
        static readonly string Mdb = Path.Combine(FormHost.Folder, "Energy.mdb");

        [Fact]
        public void TestBlockRowIsFoundByDateExportedAndDeletedOnlyInItsRange()
        {
            // day-first dates: the #date# literals are read in the culture that wrote them
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-GB");
            using (FormHost host = FormHost.Start(0, () => Ini("模板0", "10")))
            try
            {
                // This template 9 row is dated well before today, so it lies outside the range
                // picked below and must survive the range delete.
                Sql(host, "insert into Data([模板号],[时间]) values(9,#01/02/2020 08:00:00#)");
                // button13 adds a test row for template 0 stamped now, plus one Error row; the
                // asserted fluctuation -100 fits energy 0 against the template's 10: (0 - 10) / 10
                // × 100.
                host.Click("button13");
                DataTable data = Rows(host, "select * from Data where [模板号]=0");
                Assert.InRange(DateTime.Now - (DateTime)data.Rows[0]["时间"], TimeSpan.Zero, TimeSpan.FromSeconds(5));
                Assert.Equal("0|-100", data.Rows[0]["焊点能量1"] + "|" + data.Rows[0]["能量波动1"]);
                Assert.Equal(1, N(host, "Error"));
                Assert.Equal("0", host.Ui(() => Db(host, "dataBaseEx_Data").Data.Rows[0]["模板号"].ToString()));

                host.Ui(() =>
                {
                    // Start and end day are today and the end time is one second before midnight,
                    // so the range holds the new row but not the 2020 one.
                    host.Get<DateTimePicker>("dateTimePicker_StartDay").Value = host.Get<DateTimePicker>("dateTimePicker_EndDay").Value = DateTime.Today;
                    host.Get<DateTimePicker>("dateTimePicker_EndTime").Value = DateTime.Today.AddDays(1).AddSeconds(-1);
                });
                host.Click("button_DateUpdate");
                DataTable shown = host.Ui(() => Db(host, "dataBaseEx_Data").Data);
                Assert.Equal(data.Rows[0]["时间"], shown.Rows.Cast<DataRow>().Single()["时间"]);
                // With radioButton_Err checked, the same update button fills the alarm grid
                // instead.
                host.Ui(() => host.Get<RadioButton>("radioButton_Err").Checked = true);
                host.Click("button_DateUpdate");
                Assert.Equal(1, host.Ui(() => Db(host, "dataBaseEx_Alarm").Data.Rows.Count));

                // SaveAs gives the path the export writes to, so the file can be read back.
                string file = host.SaveAs = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
                host.Click("button_LoadToExcel");
                string[] csv = File.ReadAllLines(file);
                Assert.StartsWith("ID,模板号,焊点数量,时间,责任人,焊点能量1,能量波动1", csv[0]);
                // A header line plus the one row the grid showed.
                Assert.Equal(2, csv.Length);
                Assert.StartsWith("1,0,4,", csv[1]);

                host.Ui(() => host.Get<RadioButton>("radioButton_Select").Checked = true);
                // The queued Cancel answers the delete's confirmation and both rows stay; the
                // second click has no Cancel queued and deletes.
                host.Answers.Enqueue(DialogResult.Cancel);
                host.Click("button_DeleteSqlTable");
                Assert.Equal(2, N(host, "Data"));
                host.Click("button_DeleteSqlTable");
                // Only rows in the selected range go, so the 2020 template 9 row remains while the
                // grid is emptied.
                Assert.Equal("9", Rows(host, "select * from Data").Rows.Cast<DataRow>().Single()["模板号"].ToString());
                Assert.Equal(0, host.Ui(() => Db(host, "dataBaseEx_Data").Data.Rows.Count));
            }
            finally { CultureInfo.DefaultThreadCurrentCulture = null; }
        }

        [Fact]
        public void DeleteAllAsksFirstAndClearDatabaseEmptiesOnlyData()
        {
            using (FormHost host = FormHost.Start(0, () => Ini("模板0", "10")))
            {
                // One Data row and one Error row, which is the 2 counted below.
                host.Click("button13");
                host.Answers.Enqueue(DialogResult.Cancel);
                // button16 asks first; Cancel keeps both tables, and the next click empties both
                // and reports success.
                host.Click("button16");
                Assert.Equal(2, N(host, "Data") + N(host, "Error"));
                host.Click("button16");
                Assert.True(host.WasShown("清空成功"));
                Assert.Equal(0, N(host, "Data") + N(host, "Error"));

                host.Click("button13");
                // Unlike button16, this clears Data and leaves the new Error row.
                host.Click("button_ClearDatabase");
                Assert.Equal(0, N(host, "Data"));
                Assert.Equal(1, N(host, "Error"));
            }
        }

        [Fact]
        public void RefreshButtonsReloadTheGridsAndTheirRowsDrawTheChartOrGoToConfig()
        {
            using (FormHost host = FormHost.Start(0, () => Ini("模板3", "100")))
            {
                // Template 3 with one point of energy 100, which the Data row's reading of 110 is
                // later compared to.
                Sql(host, "insert into Model([模板号],[焊点数量],[焊点能量1]) values(3,1,100)");
                foreach (string grid in new[] { "Data", "Error", "Model" })
                {
                    // The grids are named by role: the Error table is shown in dataBaseEx_Alarm
                    // and Model in dataBaseEx_Mod.
                    string name = "dataBaseEx_" + (grid == "Error" ? "Alarm" : grid == "Model" ? "Mod" : grid);
                    // Model already has its row from above, so only Data and Error get one here.
                    if (grid != "Model") Sql(host, "insert into " + grid + "([模板号],[焊点数量],[时间],[焊点能量1]) values(3,1,#2024-05-01 10:00:00#,110)");
                    // Inserts do not reach a grid until its 刷新 button reloads it.
                    Assert.Equal(0, host.Ui(() => Db(host, name).Data.Rows.Count));
                    Click(host, name, "刷新");
                    Assert.Equal("3", host.Ui(() => Db(host, name).Data.Rows[0]["模板号"].ToString()));
                }

                // a selected Data row is drawn when the user picks the chart's data
                host.Form.UserSelect = true;
                Chart chart1 = host.Get<Chart>("chart1");
                host.Ui(() => { DataGridView g = (DataGridView)Db(host, "dataBaseEx_Data").Controls[0]; g.ClearSelection(); g.Rows[0].Selected = true; });
                // The chart takes its title from the template and fills series 3 once a row is
                // selected.
                Assert.True(host.WaitFor(() => chart1.Titles[0].Text == "模版3" && chart1.Series[3].Points.Count > 0));
                // The drawn value 10 fits the reading against the template: (110 - 100) / 100 ×
                // 100.
                Assert.Equal(10, host.Ui(() => chart1.Series[3].Points.Last().YValues[0]));

                // the template grid's button writes the selected template into Config.ini
                Assert.Equal("", FormHost.Ini("模板3", "出光点数"));
                // 载入配置 writes the template's point count 1 and energy 100 from the selected Model
                // row.
                Click(host, "dataBaseEx_Mod", "载入配置");
                Assert.Equal("1", FormHost.Ini("模板3", "出光点数"));
                Assert.Equal("100", FormHost.Ini("模板3", "焊点能量[1]"));
            }
        }

        [Fact]
        public void ColumnButtonsAddTheEnergyColumnsInTheirOrder()
        {
            // The schema has no energy columns, so button14 and button15 must add all of them.
            using (FormHost host = FormHost.Start(0, () => File.WriteAllText(Path.Combine(FormHost.Folder, "Energy.sql"),
                "create table Data (ID integer primary key autoincrement, 模板号 integer, 焊点数量 integer, 时间 datetime, 责任人 varchar(255));" +
                "create table Model (模板号 integer primary key, 焊点数量 integer);")))
            {
                host.Click("button14");
                host.Click("button15");
                string[] data = Rows(host, "select * from Data").Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
                // 5 base columns plus 64 energy and 64 fluctuation columns give 133; Model has 2
                // plus 64, so index 65 is the last.
                Assert.Equal(133, data.Length);
                Assert.Equal(new[] { "责任人", "焊点能量1", "能量波动1", "焊点能量2" }, data.Skip(4).Take(4));
                Assert.Equal("能量波动64", data.Last());
                Assert.Equal("焊点能量64", Rows(host, "select * from Model").Columns[65].ColumnName);
            }
        }

        [Fact]
        public void AppliedTemplateCorrectionAndLimitsSurviveARestartAndCorrectTheNextReading()
        {
            // The temp file carries the database from the first form to the second.
            string saved = Path.GetTempFileName();
            using (FakeDevice device = new FakeDevice())
            using (FormHost host = FormHost.Start(device.Port))
            {
                // The fake device reports a weld, and the form creates one limits template for it.
                device.Weld(0x10, 4, 100, 200);
                Assert.True(host.WaitFor(() => host.Form.Limits.Models.Count == 1));
                // A template must be selected before the correction grid shows its two columns.
                Select(host);
                Assert.Equal(2, host.Ui(() => host.Get<DataGridView>("dataGridView_Correction").Columns.Count));
                host.Ui(() =>
                {
                    host.Get<DataTable>("m_models").Rows[0]["焊点能量2"] = 205;
                    // Fill writes row by row: the first row gets 100 and 200, the second 110 and
                    // 200; the limits get 105, 210, then 95, 190.
                    Fill(host.Form.Corrections.Models[0], "100", "200", "110", "200");
                    Fill(host.Form.Limits.Models[0], "105", "210", "95", "190");
                });
                host.Click("button_Apply");
                // Copied inside the using block, after Apply has written and before the form is
                // disposed.
                File.Copy(Mdb, saved, true);
            }
            using (FakeDevice device = new FakeDevice())
            using (FormHost host = FormHost.Start(device.Port, () =>
            {
                // The saved database goes back in place before the second form loads it.
                File.Copy(saved, Mdb, true);
                Ini("模板4", "100", "205");
            }))
            {
                // The edited energy 205 was saved by Apply and reloaded at start.
                Assert.Equal("205", host.Get<DataTable>("m_models").Rows[0]["焊点能量2"].ToString());
                Assert.Equal("110|200", string.Join("|", host.Form.Corrections.Models[0].Rows[1].ItemArray));
                Assert.Equal("95|190", string.Join("|", host.Form.Limits.Models[0].Rows[1].ItemArray));

                // RefreshAlarmData lists the Data rows outside the limits
                Sql(host, "insert into Data([模板号],[焊点数量],[焊点能量1],[焊点能量2]) values(4,2,100,200)");
                // 211 is above 210, while 100 and 200 lie within 95 to 105 and 190 to 210, so this
                // row alone is listed as an alarm.
                Sql(host, "insert into Data([模板号],[焊点数量],[焊点能量1],[焊点能量2]) values(4,2,100,211)");
                Click(host, "dataBaseEx_Data", "刷新");
                host.Call("RefreshAlarmData");
                Assert.Equal("211", host.Ui(() => Db(host, "dataBaseEx_Alarm").Data.Rows.Cast<DataRow>().Single()["焊点能量2"].ToString()));

                // the next reading gets the template's correction: 100 + (110 - 100)
                host.Click("button5");
                device.Weld(0x11, 4, 100, 205);
                Chart chart1 = host.Get<Chart>("chart1");
                // Both points of the weld are drawn; the first one carries the corrected value.
                Assert.True(host.WaitFor(() => chart1.Series[1].Points.Count == 2));
                Assert.Equal(110, host.Ui(() => chart1.Series[1].Points[0].YValues[0]));

                // a failed write shows its error
                Sql(host, "drop table HighLimit");
                // With HighLimit gone, Apply fails and the message shown names the table.
                host.Click("button_Apply");
                Assert.True(host.WasShown("HighLimit"));
            }
        }

        [Fact]
        public void TestTableListensAndClears()
        {
            using (FormHost host = FormHost.Start())
            {
                // Three clicks still give three columns, so repeated listening adds no duplicate
                // columns.
                for (int i = 0; i < 3; i++) host.Click("button_Listen");
                DataTable test = host.Get<DataTable>("m_tableTest");
                Assert.Same(test, host.Ui(() => host.Get<BindingSource>("bindingSource_EnergyData").DataSource));
                DataGridView grid = host.Get<DataGridView>("dataGridView_EnergyData");
                Assert.Equal("时间|模板号|焊点数量", host.Ui(() => string.Join("|", grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText))));
                // AllowUserToAddRows makes the one row the empty new-row line.
                Assert.True(host.Ui(() => grid.AllowUserToAddRows && grid.Rows.Count == 1));
                host.Ui(() => test.Rows.Add("10:00", "1", "2"));
                host.Click("button_Clear");
                // After clearing, the three columns stay and no rows remain.
                Assert.Equal(3, host.Ui(() => test.Columns.Count - test.Rows.Count));
            }
        }

        static DataBaseEx Db(FormHost h, string name) { return h.Get<DataBaseEx>(name); }

        // shows the grid's tab, as a user would, and clicks its button of that text
        static void Click(FormHost h, string name, string text)
        {
            // The buttons sit in the grid's second child control; Single throws if no button, or
            // more than one, has that text.
            h.Ui(() => { Show(h, Db(h, name)); Db(h, name).Controls[1].Controls.OfType<Button>().Single(b => b.Text == text).PerformClick(); });
        }

        /// <summary>
        /// Walks up the parents to the TabPage holding the control; a control not inside a TabPage
        /// ends with a null Parent and throws.
        /// </summary>
        static void Show(FormHost h, Control c)
        {
            while (!(c is TabPage)) c = c.Parent;
            h.Form.tabControl_Main.SelectedTab = (TabPage)c;
        }

        /// <summary>
        /// Any SQL, on any table, goes through the Data grid's AddSql on the UI thread.
        /// </summary>
        static void Sql(FormHost h, string sql) { h.Ui(() => Db(h, "dataBaseEx_Data").AddSql(sql)); }

        static int N(FormHost h, string table) { return Rows(h, "select * from " + table).Rows.Count; }

        static DataTable Rows(FormHost h, string sql)
        {
            // A fresh MyAccess reads the file, and the assert fails the test if the read fails.
            return h.Ui(() => { DataTable t; Assert.True(new MyAccess().ReadData(Mdb, sql, out t)); return t; });
        }

        // the first template row selected, as its grid reports it
        static void Select(FormHost h)
        {
            DataGridView g = h.Get<DataGridView>("dataGridView_Model");
            h.Ui(() => Show(h, g));
            // Raises the grid's RowStateChanged handler directly with the Selected state, as the
            // grid does when its first row is selected.
            h.Call("dataGridView_Model_RowStateChanged", g, new DataGridViewRowStateChangedEventArgs(h.Ui(() => g.Rows[0]), DataGridViewElementStates.Selected));
        }

        // a template's energies in Config.ini, as training writes them
        static void Ini(string section, params string[] energies)
        {
            // Keys are numbered from 1: Ini("模板4", "100", "205") writes 焊点能量[1]=100 and
            // 焊点能量[2]=205.
            for (int i = 0; i < energies.Length; i++) MyConfig.WritePrivateProfileString(section, "焊点能量[" + (i + 1) + "]", energies[i], FormHost.IniPath);
        }

        static void Fill(DataTable t, params string[] v)
        {
            // Fills row by row: with 2 columns, value 3 (index 2) goes to row 1, column 0.
            for (int i = 0; i < v.Length; i++) t.Rows[i / t.Columns.Count][i % t.Columns.Count] = v[i];
        }
    }
}
