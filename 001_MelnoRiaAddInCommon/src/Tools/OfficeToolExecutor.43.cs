/*
 * Reports whether a late-bound PowerPoint shape holds a chart, treating any failed property read
 * as no chart.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace MelnoRia.AddIn.Common.Tools
{
    public static partial class OfficeToolExecutor
    {
        private static bool _powerpointShapeHasChart(dynamic shape)
        {
            try
            {
                // HasChart returns an Office tri-state value, where -1 means true.
                return (int)shape.HasChart == -1;
            }
            catch
            {
                return false;
            }
        }
    }
}
