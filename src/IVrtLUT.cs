namespace ViewerControlLayout
{
    /// <summary>
    /// A volume-rendering preset as the volume classes read it: the converted transfer function
    /// and the 16 light values. VrtLUT and Models.FusionVrtLUT implement it.
    /// </summary>
    public interface IVrtLUT
    {
        float[] TTFP2 { get; }

        float[] LightP { get; }
    }
}
