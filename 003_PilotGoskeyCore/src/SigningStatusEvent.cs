using System;
using ProtoBuf;

namespace PilotGoskey.Core
{
    /// <summary>Событие заявки Госключа.</summary>
    [ProtoContract]
    public class SigningStatusEvent
    {
        /// <summary>Время наступления события, UTC.</summary>
        [ProtoMember(1)]
        public DateTime TimeUtc { get; set; }

        /// <summary>Код <see cref="SigningState"/>.</summary>
        [ProtoMember(2)]
        public SigningState State { get; set; }

        /// <summary>Краткое описание.</summary>
        [ProtoMember(3)]
        public string Message { get; set; }
    }
}
