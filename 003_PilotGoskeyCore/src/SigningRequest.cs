using System;
using System.Collections.Generic;
using ProtoBuf;

namespace PilotGoskey.Core
{
    /// <summary>
    /// Заявка на подписание в Госключе.
    /// </summary>
    [ProtoContract]
    public class SigningRequest
    {
        /// <summary>Документы заявки, макс. 20 (см. <see cref="GoskeyLimits.MaxDocumentsPerRequest"/>).</summary>
        [ProtoMember(1)]
        public List<SigningDocument> Documents { get; set; } = new List<SigningDocument>();

        /// <summary>Описание операции.</summary>
        [ProtoMember(3)]
        public string Description { get; set; }

        /// <summary>Срок действия заявки (UTC).</summary>
        [ProtoMember(4)]
        public DateTime ExpirationUtc { get; set; }

        /// <summary>Id физического лица инициатора.</summary>
        [ProtoMember(5)]
        public int InitiatorPersonId { get; set; }

        /// <summary>ФИО инициатора.</summary>
        [ProtoMember(6)]
        public string InitiatorName { get; set; }

        /// <summary>Id физического лица подписанта.</summary>
        [ProtoMember(7)]
        public int SignerPersonId { get; set; }
    }
}
