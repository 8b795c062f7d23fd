namespace Torritix.GUI.Core.Constants
{
    /// <summary>
    /// How grave an application error is.
    /// </summary>
    public enum ApplicationErrorType
    {
        /// <summary>The action failed; the program goes on.</summary>
        Default,

        /// <summary>The program cannot go on and ends.</summary>
        Fatal
    }
}
