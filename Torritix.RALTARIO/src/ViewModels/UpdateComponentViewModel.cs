using System;
using Torritix.Clarity.MVVM;
using Torritix.Obviria.Update.Client;
using Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects;

namespace Torritix.RALTARIO.ViewModels
{
    /// <summary>
    /// An applicable update in the main window's list and in a toast's count.
    /// </summary>
    public class UpdateComponentViewModel : ViewModel
    {
        private bool _isSelected = true;
        private string _status = string.Empty;

        public UpdateComponentViewModel(ComponentInfo component)
        {
            TorritixUpdatePackageInfo info = new TorritixUpdatePackageInfo(component);
            ReleaseId = info.ReleaseId;
            Name = info.Name;
            Version = info.Version;
            ComponentType = info.ComponentType.Name ?? info.ComponentType.Value;
            Criticality = info.Criticality;
            RequiresPowerAdapter = info.ComponentType.Value == "BIOS";
        }

        public string ReleaseId { get; private set; }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public string ComponentType { get; private set; }

        public string Criticality { get; private set; }

        /// <summary>
        /// BIOS updates install only while the power adapter is connected.
        /// </summary>
        public bool RequiresPowerAdapter { get; private set; }

        /// <summary>
        /// Whether Install takes the update.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value, "IsSelected"); }
        }

        /// <summary>
        /// What the last install did with the update.
        /// </summary>
        public string Status
        {
            get { return _status; }
            set { SetProperty(ref _status, value, "Status"); }
        }
    }
}
