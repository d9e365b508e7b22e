/*
 * A grid over one query of the Access database: SQL is read into Data through Database (a
 * MyAccess on DatabasePath) and shown through a BindingSource. Statements go through AddSql, rows
 * built in memory go to the top of Data, a query can be exported to a CSV file that Excel opens,
 * and the control's buttons raise the refresh and template-to-config events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace _DatabaseEx
{
    /// <summary>
    /// sender is the selected row's 模板号 as a string.
    /// </summary>
    public delegate void LoadDataToConfigEventHandler(object sender, EventArgs e);

    public class DataBaseEx : UserControl
    {
        private DataGridView dataGridView;
        private BindingSource bindingSource;
        private FlowLayoutPanel panelButtons;
        private Button button_Refresh;
        private Button button_LoadToConfig;
        private MyAccess database = new MyAccess();
        private DataTable data = new DataTable();
        private List<DataGridViewRow> selectedRows = new List<DataGridViewRow>();

        public event DataGridViewRowStateChangedEventHandler DataGridRowStateChangedEvent;
        public event EventHandler RefreshDataButtonClickedEvent;
        public event LoadDataToConfigEventHandler LoadDataToConfigEvent;

        public DataBaseEx()
        {
            bindingSource = new BindingSource();
            dataGridView = new DataGridView();
            dataGridView.Dock = DockStyle.Fill;
            dataGridView.AllowUserToAddRows = false;
            dataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView.DataSource = bindingSource;
            dataGridView.RowStateChanged += delegate(object sender, DataGridViewRowStateChangedEventArgs e)
            {
                if (e.StateChanged != DataGridViewElementStates.Selected) OnRowStateChanged(e);
            };
            // Mono's grid raises no RowStateChanged when a row is selected or deselected, so those
            // changes are raised here from the selection, in the order deselected, then selected.
            dataGridView.SelectionChanged += delegate(object sender, EventArgs e)
            {
                List<DataGridViewRow> rows = dataGridView.SelectedRows.Cast<DataGridViewRow>().ToList();
                foreach (DataGridViewRow row in selectedRows.Except(rows).Concat(rows.Except(selectedRows)).ToList())
                    OnRowStateChanged(new DataGridViewRowStateChangedEventArgs(row, DataGridViewElementStates.Selected));
                selectedRows = rows;
            };

            button_Refresh = new Button();
            button_Refresh.Text = "刷新";
            button_Refresh.AutoSize = true;
            button_Refresh.Click += delegate(object sender, EventArgs e)
            {
                if (RefreshDataButtonClickedEvent != null) RefreshDataButtonClickedEvent(this, e);
            };

            button_LoadToConfig = new Button();
            button_LoadToConfig.Text = "载入配置";
            button_LoadToConfig.AutoSize = true;
            button_LoadToConfig.Click += delegate(object sender, EventArgs e)
            {
                if (LoadDataToConfigEvent != null && dataGridView.CurrentRow != null)
                    LoadDataToConfigEvent(Convert.ToString(dataGridView.CurrentRow.Cells["模板号"].Value), e);
            };

            panelButtons = new FlowLayoutPanel();
            panelButtons.Dock = DockStyle.Top;
            panelButtons.AutoSize = true;
            panelButtons.Controls.Add(button_Refresh);
            panelButtons.Controls.Add(button_LoadToConfig);

            Controls.Add(dataGridView);
            Controls.Add(panelButtons);
            Size = new Size(400, 300);
        }

        private void OnRowStateChanged(DataGridViewRowStateChangedEventArgs e)
        {
            if (DataGridRowStateChangedEvent != null) DataGridRowStateChangedEvent(dataGridView, e);
        }

        public string DatabasePath { get; set; }

        public string SQL { get; set; }

        public MyAccess Database
        {
            get { return database; }
        }

        /// <summary>
        /// The table shown; RefreshDataBinding shows a newly set one.
        /// </summary>
        public DataTable Data
        {
            get { return data; }
            set { data = value; }
        }

        public bool ReadOnly
        {
            get { return dataGridView.ReadOnly; }
            set { dataGridView.ReadOnly = value; }
        }

        /// <summary>
        /// Opens the shared connection anew on DatabasePath.
        /// </summary>
        public void ConnectDatabase()
        {
            try
            {
                if (MyAccess.odcConnection != null) MyAccess.odcConnection.Close();
                MyAccess.Connect(DatabasePath);
            }
            catch (Exception ex)
            {
                database.m_strLastError = ex.Message;
            }
        }

        /// <summary>
        /// Runs SQL into Data and shows it; on failure Data stays as it was.
        /// </summary>
        public void RefreshDataBySql()
        {
            DataTable dt;
            if (database.ReadData(DatabasePath, SQL, out dt)) data = dt;
            RefreshDataBinding();
        }

        public void RefreshDataBinding()
        {
            if (bindingSource.DataSource != data) bindingSource.DataSource = data;
        }

        /// <summary>
        /// Runs one statement; a failure is left in Database.m_strLastError.
        /// </summary>
        public void AddSql(string sql)
        {
            database.ReviseData(DatabasePath, sql);
        }

        /// <summary>
        /// Puts one row at the top of Data, its values in column order; an empty value is left null.
        /// </summary>
        public void AddDataToDataTable(List<object> values)
        {
            DataRow row = data.NewRow();
            for (int i = 0; i < values.Count && i < data.Columns.Count; i++)
                row[i] = Convert.ToString(values[i]) == "" ? DBNull.Value : values[i];
            data.Rows.InsertAt(row, 0);
        }

        /// <summary>
        /// Writes the rows of sql, column names first, to a CSV file (UTF-8 with BOM) that Excel opens.
        /// </summary>
        public void LoadToExcel(string sql)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "CSV 文件 (*.csv)|*.csv";
            dialog.FileName = "能量数据.csv";
            if (dialog.ShowDialog() != DialogResult.OK) return;

            DataTable dt;
            if (!database.ReadData(DatabasePath, sql, out dt))
            {
                MessageBox.Show(database.m_strLastError, "导出失败");
                return;
            }
            StringBuilder sb = new StringBuilder();
            List<string> cells = new List<string>();
            foreach (DataColumn col in dt.Columns) cells.Add(CsvCell(col.ColumnName));
            sb.AppendLine(string.Join(",", cells));
            foreach (DataRow row in dt.Rows)
            {
                cells.Clear();
                foreach (object value in row.ItemArray)
                    cells.Add(CsvCell(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value)));
                sb.AppendLine(string.Join(",", cells));
            }
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
        }

        static string CsvCell(string text)
        {
            return text.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Runs sql (a delete) and reloads Data with SQL.
        /// </summary>
        public void DeleteData(string sql)
        {
            database.ReviseData(DatabasePath, sql);
            RefreshDataBySql();
        }
    }
}
