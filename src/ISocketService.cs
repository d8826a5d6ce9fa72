/*
 * Contract for a socket service that can be started, stopped and polled for whether it is running.
 */
using System.Net.Sockets;
using System.Net.WebSockets;

namespace LantaNia
{
    public interface ISocketService
    {
        void Start();
        void Stop();
        bool IsRunning();
    }
}
