/*
 * Access database calls of the program over one shared OleDb connection: reads a query into a
 * table, runs a statement, and writes per-template tables back by 模板号. Failures return false
 * and leave their text in m_strLastError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace _DatabaseEx
{
    public class MyAccess
    {
        /// <summary>
        /// The connection that every grid shares; it is made for the first database path used.
        /// </summary>
        public static OleDbConnection odcConnection;

        public string m_strLastError = "";

        /// <summary>
        /// Points odcConnection at the database at path and opens it when it is closed.
        /// </summary>
        internal static void Connect(string path)
        {
            string strConnection = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path;
            if (odcConnection == null || odcConnection.ConnectionString != strConnection)
            {
                if (odcConnection != null) odcConnection.Close();
                odcConnection = new OleDbConnection(strConnection);
            }
            if (odcConnection.State == ConnectionState.Closed) odcConnection.Open();
        }

        public bool ReadData(string path, string sql, out DataTable dt)
        {
            dt = new DataTable();
            try
            {
                Connect(path);
                new OleDbDataAdapter(new OleDbCommand(sql, odcConnection)).Fill(dt);
                return true;
            }
            catch (Exception ex)
            {
                m_strLastError = ex.Message;
                return false;
            }
        }

        public bool ReviseData(string path, string sql)
        {
            try
            {
                Connect(path);
                new OleDbCommand(sql, odcConnection).ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                m_strLastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Each row of each table replaces the rows with the same 模板号 in the database table that
        /// the table's TableName names; the values go in as parameters.
        /// </summary>
        public bool AutoUpdate(DataTable[] tables)
        {
            try
            {
                if (odcConnection.State == ConnectionState.Closed) odcConnection.Open();
                foreach (DataTable tb in tables)
                {
                    List<string> cols = new List<string>();
                    List<string> marks = new List<string>();
                    foreach (DataColumn col in tb.Columns)
                    {
                        cols.Add("[" + col.ColumnName + "]");
                        marks.Add("?");
                    }
                    foreach (DataRow row in tb.Rows)
                    {
                        OleDbCommand cmd = new OleDbCommand(string.Format("delete from [{0}] where [模板号]=?", tb.TableName), odcConnection);
                        cmd.Parameters.AddWithValue("模板号", row["模板号"]);
                        cmd.ExecuteNonQuery();

                        cmd = new OleDbCommand(string.Format("insert into [{0}]({1}) values({2})", tb.TableName, string.Join(",", cols), string.Join(",", marks)), odcConnection);
                        foreach (DataColumn col in tb.Columns)
                            cmd.Parameters.AddWithValue(col.ColumnName, row[col]);
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                m_strLastError = ex.Message;
                return false;
            }
        }
    }
}
