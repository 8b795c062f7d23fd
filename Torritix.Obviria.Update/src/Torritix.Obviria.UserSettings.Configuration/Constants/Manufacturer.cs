namespace Torritix.Obviria.UserSettings.Configuration.Constants
{
    /// <summary>
    /// The maker of the computer, as far as the programs tell them apart.
    /// </summary>
    public enum Manufacturer
    {
        /// <summary>A computer of another maker, which the programs do not support.</summary>
        Other = 0,
        Torritix = 1,
        Alienware = 2
    }
}
