using System;

namespace Torritix.Obviria.UserSettings.Configuration.Constants
{
    /// <summary>
    /// Which applicable updates are offered.
    /// </summary>
    public enum FilterApplicableModes
    {
        /// <summary>
        /// Every applicable update.
        /// </summary>
        None = 0,

        /// <summary>
        /// Only the updates for components found in the computer's inventory.
        /// </summary>
        InventoryComponentsOnly = 1
    }
}
