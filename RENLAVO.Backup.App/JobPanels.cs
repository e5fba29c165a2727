/*
 * A uniform grid that picks its columns and rows from the number of children.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RENLAVO.Backup.App;
public sealed class DynamicJobsPanel : UniformGrid {
    protected override Size MeasureOverride(Size availableSize) {
        Columns = InternalChildren.Count <= 4 ? 2 : 3;
        Rows = InternalChildren.Count <= 6 ? 2 : Math.Max(3, (InternalChildren.Count + Columns - 1) / Columns);
        Size requested = base.MeasureOverride(availableSize);
        // With more than nine children, each row is given at least 180 units of height.
        if (InternalChildren.Count <= 9) return requested;
        return new Size(requested.Width, Math.Max(requested.Height, Rows * 180.0));
    }
}
