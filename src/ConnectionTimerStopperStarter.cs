/*
 * Keeps one connection type's check-connection timer stopped for the length of a using block: the
 * constructor stops it on the given connection and Dispose restarts it.
 */
using System;

namespace BisClientProxyWcfServer
{
    internal class ConnectionTimerStopperStarter : IDisposable
    {
        private WcfClientConnection _connection;
        private WcfClientConnection.ConnectionType _ConnectionType;

        /// <summary>
        /// Ctor
        /// </summary>
        public ConnectionTimerStopperStarter(WcfClientConnection connection, WcfClientConnection.ConnectionType connectiontype)
        {
            _ConnectionType = connectiontype;
            _connection = connection;
            _connection.StopCheckConnectionTimer(_ConnectionType);
        }

        /// <summary>
        /// Dtor
        /// </summary>
        public void Dispose()
        {
            // A using block calls this on every exit, including when the call inside it throws, so
            // the timer is always restarted.
            _connection.StartCheckConnectionTimer(_ConnectionType);
        }
    }
}
