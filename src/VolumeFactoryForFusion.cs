/*
 * Builds one fusion renderer of each kind for a volume and hands out one of them per 3D mode.
 * Initialize must run before Change3DType, SetLUT, EnableLighting or GetMipHistogram, since those
 * use the fields it fills. MIP and MinIP share a single MIP renderer told apart only by its mode,
 * so selecting one changes the state seen through the other.
 */
using FusionSubstrate.Models;
using Melvevan.WS.Model;
using MelveVanRenderer;
using System.Collections.Generic;
using System.Windows;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout
{
    /// <summary>
    /// 创建不同类型的Volume
    /// </summary>
    class VolumeFactoryForFusion
    {
        private FusionMipVolume _mipImage;
        private FusionVrtVolume _vrtImage;
        private FusionEmptyVolume _emptyImage;
        private FusionSsdVolume _ssdImage;
        public void Initialize(Volume volume, int frameWidth, int frameHeight, float winLevel, float winWidth, IVrtLUT vrtLut,
            VolumeModality volModality = VolumeModality.CT)
        {
            // All four renderers are created at once, so later mode switches reuse the same
            // objects and keep their rotation and LUT state.
            _mipImage = new FusionMipVolume(volume, frameWidth, frameHeight);
            _vrtImage = new FusionVrtVolume(volume, frameWidth, frameHeight, winLevel, winWidth, vrtLut);
            _emptyImage = new FusionEmptyVolume(volume);
            // Surface rendering is built for every volume: the fusion view model passes the
            // anatomical volume as MR and the functional one as PT, never CT.
            _ssdImage = new FusionSsdVolume(volume, frameWidth, frameHeight);
        }

        /// <summary>
        /// Records the last requested type and starts as MIP; the returned renderer, not this
        /// field, is what callers use.
        /// </summary>
        private Volume3DType _volume3DType = Volume3DType.MIP;

        private IVolume _image3D = null;

        /// <summary>
        /// 变换为不同类型的Volume
        /// </summary>
        /// <param name="vrType"></param>
        /// <returns></returns>
        public FusionIVolume Change3DType(Volume3DType vrType)
        {
            _volume3DType = vrType;
            switch (_volume3DType)
            {
                case Volume3DType.VRT:
                    return _vrtImage;
                case Volume3DType.MIP:
                    // The mode is set on the shared object before it is returned, so a caller
                    // still holding it from MinIP now gets MIP.
                    _mipImage.SetMode(0);
                    return _mipImage;
                case Volume3DType.MinIP:
                    _mipImage.SetMode(1);
                    return _mipImage;
                case Volume3DType.SSD:
                    return _ssdImage;
                case Volume3DType.None:
                default:
                    // None and any value not listed fall back to the empty placeholder.
                    return _emptyImage;
            }
        }

        public void SetLUT(float[] myTFF, float[] myLight)
        {
            // Always goes to the VRT renderer, whichever type is current; the change shows on its
            // next Render.
            _vrtImage.SetLUT(myTFF, myLight);
        }

        public void EnableLighting(bool isLighting)
        {
            _vrtImage.EnableLighting(isLighting);
        }

        public List<Vector> GetMipHistogram()
        {
            // The list comes from the shared MIP renderer, whichever type is current.
            return _mipImage.GetInst();
        }
    }
}
