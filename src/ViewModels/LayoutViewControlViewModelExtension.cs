/*
 * Switches the interactor set of every displayed cell between a PT variant and the default, based
 * on the modality of the scene with the given series UID, then reapplies the view model's current
 * interactor type to each cell.
 */
using System;
using System.Linq;
using ViewerControlLayout.Interactors;
using FusionSubstrate.Fuser;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout.ViewModels
{
    public static class LayoutViewControlViewModelExtension
    {
        /// <summary>
        /// for fusion control , in pet series plane , scrollInteractor needs to change to another kind of scrollInteractor which can handle single pt dicom
        /// </summary>
        public static void UpdateInteractorDic(this FusionLayoutViewControlViewModel pLayoutViewModel, string pSeriesUID)
        {
            try
            {
                // First throws when no scene has the given series UID, and the empty catch below
                // then leaves every cell unchanged.
                FusionScene currentScene = pLayoutViewModel.ViewerSceneMgr.SceneCollection.First(s => s.DicomInfo.SeriesInstanceUid.Equals(pSeriesUID));

                if (DicomFuserInfo.GetDcmModality(currentScene.GetSceneImage().GetDatasetByRef())
                        .Equals(DicomFuserInfo.PT_MODALITY))
                {
                    pLayoutViewModel.ViewerLayoutMgr.DisplayedCells.ToList().ForEach(cell =>
                    {
                        cell.ViewerInteractors.ResetInteractorDicToPT();

                        // Reapplying the current type after the reset keeps the same tool active,
                        // now taken from the rebuilt dictionary.
                        cell.ViewerInteractors.SetCurrentInteractor(pLayoutViewModel.CurrentInteractorType, cell.Host);

                    });
                }
                else
                {
                    pLayoutViewModel.ViewerLayoutMgr.DisplayedCells.ToList().ForEach(cell =>
                    {
                        cell.ViewerInteractors.ResetInteractorDicToDefault();

                        cell.ViewerInteractors.SetCurrentInteractor(pLayoutViewModel.CurrentInteractorType, cell.Host);

                    });

                }

            }
            catch (Exception)
            {

            }
        }

    }
}
