namespace Torritix.Obviria.ServiceShell.Dispatch
{
    /// <summary>
    /// The names under which client calls start operations; an operation's progress and request
    /// carry the name of the call that started it.
    /// </summary>
    public static class InvocationNames
    {
        public const string Scan = "Scan";

        public const string Apply = "Apply";
    }
}
