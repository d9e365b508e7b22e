/*
 * Per-template parameter tables (corrections or limits), one table per row of the Model table,
 * and the main form for code that needs it.
 */
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace EnergyTest
{
    public class EnergyParamCollection
    {
        /// <summary>
        /// Models[i] belongs to the i-th template row; each table has two rows.
        /// </summary>
        public List<DataTable> Models = new List<DataTable>();

        public static class WinForm
        {
            /// <summary>
            /// The main form, set by Form1_Load.
            /// </summary>
            public static Form form;
        }
    }
}
