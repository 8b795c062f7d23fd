using System;

namespace Torritix.Obviria.FrameworkCore
{
    /// <summary>
    /// Thrown when a member is used without the access it requires, such as a progress setter
    /// called outside its Access scope.
    /// </summary>
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException()
            : base("Access denied.")
        {
        }
    }
}
