/*
 * Event data that carries the scene index now displayed after a linked layout changes page.
 */
using System;

namespace ViewerControlLayout
{
    public class LinkedLayoutPageChangedEventArgs : System.EventArgs
    {
        public int DisplayedSceneIndex { get; private set; }

        public LinkedLayoutPageChangedEventArgs(int displayedSceneIndex)
        {
            DisplayedSceneIndex = displayedSceneIndex;
        }
    }
}
