/*
 * Validates and stores the settings dialog's update filter. Save requires at least one choice in
 * each of the three groups; if a group is empty, it shows the mandatory text and returns false
 * without touching the stored settings. Otherwise it copies every choice and the applicable mode
 * into Settings.UpdateFilter and then calls MainViewModelBase.DownloadFilterChanged.
 */
using System;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.RALTARIO.ViewModels.Base;

namespace Torritix.RALTARIO.ViewModels.Concrete
{
    /// <summary>
    /// The update filter tab of the settings dialog.
    /// </summary>
    public class UpdateFilterTabViewModel : UpdateFilterTabViewModelBase
    {
        /// <summary>
        /// Stores the filter when each group (severity, update type, device category) has a
        /// choice; otherwise shows the mandatory text and stores nothing.
        /// </summary>
        public bool Save()
        {
            // A group fails when none of its boxes is ticked. For example, with Critical ticked,
            // no update type ticked and Audio ticked, the middle term is true, so the text shows
            // and nothing is stored.
            MandatoryFilterTextIsVisible = !(IsCriticalUpdatesSelected || IsRecommendedUpdatesSelected || IsOptionalUpdatesSelected)
                || !(IsBiosSelected || IsFirmwareSelected || IsDriverSelected || IsApplicationSelected || IsUtilitySelected || IsUpdateTypeOtherSelected)
                || !(IsAudioSelected || IsChipsetSelected || IsInputSelected || IsNetworkSelected || IsStorageSelected || IsVideoSelected || IsDeviceCategoryOtherSelected);
            // The visibility flag doubles as the validation result, so a later successful Save
            // hides the text again.
            if (MandatoryFilterTextIsVisible)
            {
                return false;
            }

            Settings.UpdateFilter.FilterApplicableMode = FilterApplicableMode;
            Settings.UpdateFilter.RecommendedLevel.IsCriticalUpdatesSelected = IsCriticalUpdatesSelected;
            Settings.UpdateFilter.RecommendedLevel.IsRecommendedUpdatesSelected = IsRecommendedUpdatesSelected;
            Settings.UpdateFilter.RecommendedLevel.IsOptionalUpdatesSelected = IsOptionalUpdatesSelected;
            Settings.UpdateFilter.UpdateType.IsBiosSelected = IsBiosSelected;
            Settings.UpdateFilter.UpdateType.IsFirmwareSelected = IsFirmwareSelected;
            Settings.UpdateFilter.UpdateType.IsDriverSelected = IsDriverSelected;
            Settings.UpdateFilter.UpdateType.IsApplicationSelected = IsApplicationSelected;
            Settings.UpdateFilter.UpdateType.IsUtilitySelected = IsUtilitySelected;
            Settings.UpdateFilter.UpdateType.IsUpdateTypeOtherSelected = IsUpdateTypeOtherSelected;
            Settings.UpdateFilter.DeviceCategory.IsAudioSelected = IsAudioSelected;
            Settings.UpdateFilter.DeviceCategory.IsChipsetSelected = IsChipsetSelected;
            Settings.UpdateFilter.DeviceCategory.IsInputSelected = IsInputSelected;
            Settings.UpdateFilter.DeviceCategory.IsNetworkSelected = IsNetworkSelected;
            Settings.UpdateFilter.DeviceCategory.IsStorageSelected = IsStorageSelected;
            Settings.UpdateFilter.DeviceCategory.IsVideoSelected = IsVideoSelected;
            Settings.UpdateFilter.DeviceCategory.IsDeviceCategoryOtherSelected = IsDeviceCategoryOtherSelected;
            // This call comes only after every field is stored, because UpdateOperations.Scan
            // reads Settings.UpdateFilter when it builds its filter.
            MainViewModelBase.DownloadFilterChanged(this);
            return true;
        }
    }
}
