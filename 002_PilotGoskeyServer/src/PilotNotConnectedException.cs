using System;

namespace PilotGoskeyServer
{
    /// <summary>
    /// Нет подключения к Pilot-Server.
    /// </summary>
    public sealed class PilotNotConnectedException : Exception
    {
        /// <summary>
        /// The message is fixed and no inner exception is attached.
        /// </summary>
        public PilotNotConnectedException() : base("Нет подключения к Pilot-Server")
        {
        }
    }

    /// <summary>
    /// Состояние подключения к Pilot-Server.
    /// </summary>
    /// <param name="State">Состояние.</param>
    /// <param name="Error">Описание ошибки подключения, если она была.</param>
    /// <param name="ChangedUtc">Момент последнего изменения состояния, UTC.</param>
    public sealed record PilotConnectionStatus(
        PilotConnectionState State, string Error, DateTime ChangedUtc);
}
