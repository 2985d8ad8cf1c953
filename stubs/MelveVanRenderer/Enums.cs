// Plain stand-in for the MelveVanRenderer volume renderer: the plane and resolution enums.
// The callers use several names for one plane; the second names are aliases of the first,
// worked out from the callers' tables:
// None/UNKNOWN are the cell with no slice plane (NONE, the default). The fusion engine cuts
// PLANE_TRA transverse, PLANE_SAG at a fixed row (a coronal image) and PLANE_COR at a fixed
// column (a sagittal image). FusionViewerControl.ResetDicomInfoStyle labels Sagittal R/P (only
// a transverse image), Coronal R/F (a coronal image), Transverse A/F (a sagittal image) and
// Axial R/F with slice value, thickness and FOV hidden (the volume cell); its SetPlaneLineStyle
// then colours PLANE_TRA's line red, PLANE_SAG's green and PLANE_COR's blue in every cell. So
// Sagittal = PLANE_TRA, Coronal = PLANE_SAG, Transverse = PLANE_COR, Axial = PLANE_VOL. Volume
// and dpTra are the volume cell too (FusionLayoutMgr; the zoom tool rebuilds the crosshairs and
// threshold marks of every cell but the dpTra one, as the view model's own zoom exempts only
// the volume cell). The 3D viewer names its cells Axial, Coronal and Sagittal, as its
// ViewerControl.SetPlaneLineStyle table does, and cuts them itself (MprPixelData).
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
        Sagittal = PLANE_TRA,
        Coronal = PLANE_SAG,
        Transverse = PLANE_COR,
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
