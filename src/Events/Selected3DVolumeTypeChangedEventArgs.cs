/*
 * Carries the newly selected 3D display mode as the payload of a selection change event.
 */
using System;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout.Events
{
    public class Selected3DVolumeTypeChangedEventArgs : EventArgs
    {
        public Volume3DType Type { get; private set; }

        public Selected3DVolumeTypeChangedEventArgs(Volume3DType type)
        {
            Type = type;
        }
    }
}
