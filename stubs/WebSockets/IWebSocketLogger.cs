// Stand-in for the WebSockets library's logger interface: only the members its callers use.
using System;

namespace WebSockets.Common
{
    public interface IWebSocketLogger
    {
        void Information(Type type, string format, params object[] args);

        void Error(Type type, Exception exception);
    }
}
