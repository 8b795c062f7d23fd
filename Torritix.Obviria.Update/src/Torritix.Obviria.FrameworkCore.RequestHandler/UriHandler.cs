using System;
using System.Collections.Generic;

namespace Torritix.Obviria.FrameworkCore.RequestHandler
{
    /// <summary>
    /// Handles a URI such as "scheme:name/path" or "scheme://name/path" with the handler that the
    /// factory bound to its first segment (name) makes for the rest of its path.
    /// </summary>
    public class UriHandler
    {
        private readonly Dictionary<string, IPathHandlerFactory> _bindings = new Dictionary<string, IPathHandlerFactory>(StringComparer.OrdinalIgnoreCase);

        public void AddBinding(string name, IPathHandlerFactory factory)
        {
            _bindings[name] = factory;
        }

        /// <summary>
        /// The handler's result; false when no binding or handler takes the URI.
        /// </summary>
        public object Handle(Uri uri)
        {
            string[] segments = (uri.Host + uri.AbsolutePath).Trim('/').Split(new[] { '/' }, 2);
            IPathHandlerFactory factory;
            if (!_bindings.TryGetValue(segments[0], out factory))
            {
                return false;
            }

            IPathHandler handler = factory.CreateHandler(segments.Length > 1 ? segments[1] : string.Empty);
            return handler == null ? false : handler.Handle(uri);
        }
    }

    /// <summary>
    /// Makes the handler of a path below a UriHandler binding.
    /// </summary>
    public interface IPathHandlerFactory
    {
        /// <summary>
        /// Null when the path is not one of the factory's.
        /// </summary>
        IPathHandler CreateHandler(string path);
    }

    /// <summary>
    /// Carries out what a URI asks.
    /// </summary>
    public interface IPathHandler
    {
        object Handle(Uri uri);
    }
}
