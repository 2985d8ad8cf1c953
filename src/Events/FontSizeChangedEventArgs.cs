/*
 * Carries a new font size as the payload of a font size change event.
 */
using System;

namespace ViewerControlLayout.Events
{
    public class FontSizeChangedEventArgs : EventArgs
    {
        public double FontSize{ get; private set; }

        public FontSizeChangedEventArgs(double fontSize)
        {
            FontSize = fontSize;
        }
    }
}
