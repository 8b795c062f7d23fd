namespace Torritix.RALTARIO.ViewModels.Interface
{
    /// <summary>
    /// The main window's view model.
    /// </summary>
    public interface IMainViewModel
    {
    }

    /// <summary>
    /// The update filter tab of the settings.
    /// </summary>
    public interface IUpdateFilterTabViewModel
    {
    }

    /// <summary>
    /// The proxy tab of the settings.
    /// </summary>
    public interface IProxySettingsViewModel
    {
    }
}
