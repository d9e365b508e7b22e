/*
 * The form's two button images, 开始 (start) and 暂停 (pause). The original pictures are missing,
 * so both are blank placeholder bitmaps; button5 still shows the running state by its colour.
 */
using System.Drawing;

namespace EnergyTest.Properties
{
    internal class Resources
    {
        static Bitmap start = new Bitmap(64, 64);
        static Bitmap pause = new Bitmap(64, 64);

        internal static Bitmap 开始
        {
            get { return start; }
        }

        internal static Bitmap 暂停
        {
            get { return pause; }
        }
    }
}
