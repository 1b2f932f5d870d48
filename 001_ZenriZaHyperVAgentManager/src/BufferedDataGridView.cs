/*
 * A DataGridView that turns on double buffering, paints everything in WM_PAINT and redraws on
 * resize, to cut flicker.
 */
using System.Windows.Forms;

namespace ZenriZa.HyperV.Agent.Manager;

internal sealed class BufferedDataGridView : DataGridView
{
    public BufferedDataGridView()
    {
        DoubleBuffered = true;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw,
            true);
    }
}
