using System.Windows.Controls;
using System.Windows.Input;

namespace ViewerControlLayout
{
    /// <summary>
    /// A TextBlock for annotation and corner-info text: it carries an InfoMode and, unlike a
    /// plain TextBlock, raises MouseDoubleClick on a left double click.
    /// </summary>
    public class MTextBlock : TextBlock
    {
        public int InfoMode { get; set; }

        public event MouseButtonEventHandler MouseDoubleClick;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.ClickCount == 2)
            {
                MouseDoubleClick?.Invoke(this, e);
            }
        }
    }
}
