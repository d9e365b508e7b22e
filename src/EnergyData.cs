/*
 * One weld reading: its template number, the time it was made, the measured point energies and
 * the per-point correction that the worker finds for its template. RealData gives a fresh array
 * of the measured values with the correction added where the correction has a value.
 */
using System;

namespace EnergyTest
{
    public class EnergyData
    {
        public int ModelID;
        /// <summary>
        /// 读数时间
        /// </summary>
        public DateTime Time = DateTime.Now;

        double[] m_TestValue = new double[0];
        double[] m_Correction = new double[0];

        public void SetTestValue(double[] values)
        {
            m_TestValue = values;
        }

        public void SetCorrection(double[] values)
        {
            m_Correction = values;
        }

        /// <summary>
        /// 测量值加上修正值
        /// </summary>
        public double[] RealData
        {
            get
            {
                double[] real = new double[m_TestValue.Length];
                for (int i = 0; i < real.Length; i++)
                {
                    real[i] = i < m_Correction.Length ? m_TestValue[i] + m_Correction[i] : m_TestValue[i];
                }
                return real;
            }
        }
    }
}
