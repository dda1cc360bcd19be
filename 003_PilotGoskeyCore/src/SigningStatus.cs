using System;
using System.Collections.Generic;
using ProtoBuf;

namespace PilotGoskey.Core
{
    /// <summary>
    /// Статус заявки Госключа — снимок текущего состояния.
    /// </summary>
    [ProtoContract]
    public class SigningStatus
    {
        /// <summary>Id заявки.</summary>
        [ProtoMember(1)]
        public Guid JobId { get; set; }

        /// <summary>Код <see cref="SigningState"/>.</summary>
        [ProtoMember(2)]
        public SigningState State { get; set; }

        /// <summary>Окончательный статус — можно перестать опрашивать.</summary>
        [ProtoMember(3)]
        public bool IsFinal { get; set; }

        /// <summary>События заявки.</summary>
        [ProtoMember(6)]
        public List<SigningStatusEvent> Events { get; set; } = new List<SigningStatusEvent>();

        /// <summary>OrderId заявки Госключа.</summary>
        [ProtoMember(4)]
        public string OrderId { get; set; }

        /// <summary>Причина ошибки, если <see cref="State"/> = Failed.</summary>
        [ProtoMember(5)]
        public string Error { get; set; }
    }
}
