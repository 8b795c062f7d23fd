using Torritix.RALTARIO.ViewModels.Base;

namespace Torritix.RALTARIO.ViewModels.Concrete
{
    /// <summary>
    /// The main window's view model: version, settings command, setup dialog and error messages.
    /// </summary>
    public class MainViewModel : MainViewModelBase
    {
    }
}
