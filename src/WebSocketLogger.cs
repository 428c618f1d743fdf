/*
 * Routes the library's log calls to Utils.LOG, tagged with the short type name, so WebServer
 * errors appear in plugin.log as "[WebServer]".
 */
using System;
using NorvovanCamsHandle;
using WebSockets.Common;

namespace WebSocketsCmd
{
    public class WebSocketLogger : IWebSocketLogger
    {
        public void Information(Type type, string format, params object[] args)
        {
            Utils.LOG(type.Name, string.Format(format, args));
        }

        public void Error(Type type, Exception exception)
        {
            Utils.LOG(type.Name, exception.ToString());
        }
    }
}
