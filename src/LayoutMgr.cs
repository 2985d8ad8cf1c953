using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace ViewerControlLayout
{
    /// <summary>
    /// The cells of a layout, in the order they were created (the layout's grid order).
    /// </summary>
    public class LayoutMgr
    {
        public IList<ViewerCell> DisplayedCells { get; } = new List<ViewerCell>();

        public ViewerCell CreateCell(ViewerControl viewerControl)
        {
            DisplayedCells.Add(new ViewerCell(viewerControl));
            return DisplayedCells.Last();
        }

        /// <summary>
        /// The scene shown by the cell whose drawing area is this canvas; null for an unknown canvas.
        /// </summary>
        public Scene GetScene(Canvas cellArea)
        {
            return DisplayedCells.FirstOrDefault(c => c.Host == cellArea)?.ActiveScene;
        }
    }
}
