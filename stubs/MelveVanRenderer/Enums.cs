// Plain stand-in for the MelveVanRenderer volume renderer: the plane and resolution enums.
// The callers use several names for one plane; the second names are aliases of the first:
// None/UNKNOWN are the cell with no slice plane (NONE, the default); Transverse the transverse
// plane; Volume and dpTra the volume cell (the zoom tool rebuilds the crosshairs and threshold
// marks of every cell but the dpTra one, as the view model's own zoom exempts only the volume
// cell); Axial is tested by FusionViewerControl only in the branch that hides slice value,
// thickness and FOV, draws no plane lines and labels R/F (the volume cell), and it must differ
// from Transverse there (one switch holds both).
namespace MelveVanRenderer
{
    public enum DicomPlanes
    {
        NONE = 0,
        PLANE_TRA,
        PLANE_SAG,
        PLANE_COR,
        PLANE_VOL,

        None = NONE,
        UNKNOWN = NONE,
        Transverse = PLANE_TRA,
        Sagittal = PLANE_SAG,
        Coronal = PLANE_COR,
        Volume = PLANE_VOL,
        dpTra = PLANE_VOL,
        Axial = PLANE_VOL,
    }

    /// <summary>Render resolution: Low casts one ray per 2x2 pixels (used while dragging).</summary>
    public enum Resolution
    {
        High = 0,
        Low = 1,
    }
}
