using System;

namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// A named logger. Each level takes a message object and, optionally, the exception it is about.
    /// </summary>
    public interface ILog
    {
        void Debug(object message);

        void Debug(object message, Exception exception);

        void Info(object message);

        void Info(object message, Exception exception);

        void Warn(object message);

        void Warn(object message, Exception exception);

        void Error(object message);

        void Error(object message, Exception exception);
    }
}
