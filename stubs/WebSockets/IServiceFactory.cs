// Stand-in for the WebSockets library's service interfaces: the one call WebServer makes on a
// factory, and the one call that responds.
using System.IO;

namespace WebSockets
{
    public interface IServiceFactory
    {
        IService CreateInstance(string path);
    }

    public interface IService
    {
        void Respond(Stream stream);
    }
}
