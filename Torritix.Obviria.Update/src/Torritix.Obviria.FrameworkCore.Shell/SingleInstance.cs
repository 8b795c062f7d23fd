using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.FrameworkCore.Shell
{
    /// <summary>
    /// Keeps one instance of a program per session. The first start owns the session's mutex and
    /// listens on the session's named pipe; a later start sends its arguments there and ends. The
    /// first instance raises ArgumentsReady with them on the thread that called Startup (the UI
    /// thread, through its synchronization context).
    /// </summary>
    public sealed class SingleInstance : IDisposable
    {
        private const int CONNECT_TIMEOUT_MILLISECONDS = 5000;

        private static readonly ILog _logger = LogManager.GetLogger(typeof(SingleInstance));

        private readonly string _startMutexName;
        private readonly string _sessionId;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Mutex _sessionMutex;
        private SynchronizationContext _context;

        /// <param name="startMutexName">A machine-wide mutex held while a start checks the session, so that two starts at once cannot both become first.</param>
        /// <param name="sessionAwareId">Names the session's mutex and pipe; unique per session.</param>
        public SingleInstance(string startMutexName, string sessionAwareId)
        {
            _startMutexName = startMutexName;
            _sessionId = sessionAwareId;
        }

        public event ArgumentsReadyEventHandler ArgumentsReady;

        /// <summary>
        /// Becomes the session's instance (Normal), or hands the arguments to the running one
        /// (AlreadyRunning).
        /// </summary>
        public StartupResult Startup(string[] args)
        {
            using (Mutex startMutex = new Mutex(false, _startMutexName))
            {
                try
                {
                    startMutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // Its last owner ended while starting; the mutex is ours now.
                }

                try
                {
                    bool createdNew;
                    Mutex sessionMutex = new Mutex(true, "Local\\" + _sessionId, out createdNew);
                    if (!createdNew)
                    {
                        sessionMutex.Dispose();
                        try
                        {
                            SendArguments(args);
                        }
                        catch (Exception ex) when (ex is TimeoutException || ex is IOException)
                        {
                            _logger.Error("The running instance did not take the arguments", ex);
                        }
                        return StartupResult.AlreadyRunning;
                    }

                    _sessionMutex = sessionMutex;
                    _context = SynchronizationContext.Current ?? new SynchronizationContext();
                    NamedPipeServerStream server = CreateServer();
                    Task.Run(() => Listen(server));
                    return StartupResult.Normal;
                }
                finally
                {
                    startMutex.ReleaseMutex();
                }
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            if (_sessionMutex != null)
            {
                _sessionMutex.Dispose();
                _sessionMutex = null;
            }
        }

        private NamedPipeServerStream CreateServer()
        {
            return new NamedPipeServerStream(_sessionId, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private async Task Listen(NamedPipeServerStream server)
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    using (server)
                    {
                        await server.WaitForConnectionAsync(_stop.Token);
                        using (BinaryReader reader = new BinaryReader(server))
                        {
                            string[] arguments = new string[reader.ReadInt32()];
                            for (int i = 0; i < arguments.Length; i++)
                            {
                                arguments[i] = reader.ReadString();
                            }

                            _context.Post(state => OnArgumentsReady(arguments), null);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException ex)
                {
                    _logger.Debug("A later start's arguments could not be read", ex);
                }

                server = CreateServer();
            }
        }

        private void OnArgumentsReady(string[] arguments)
        {
            ArgumentsReadyEventHandler handler = ArgumentsReady;
            if (handler != null)
            {
                handler(this, new ArgumentsReadyEventArgs(arguments));
            }
        }

        private void SendArguments(string[] args)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", _sessionId, PipeDirection.Out))
            {
                client.Connect(CONNECT_TIMEOUT_MILLISECONDS);
                using (BinaryWriter writer = new BinaryWriter(client))
                {
                    writer.Write(args.Length);
                    foreach (string arg in args)
                    {
                        writer.Write(arg);
                    }
                }
            }
        }
    }
}
