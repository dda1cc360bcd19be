using System;
using ProtoBuf;

namespace PilotGoskey.Core
{
    /// <summary>
    /// Документ подписания.
    /// Корреляция — через GUID-и: ObjectId и FileId.
    /// </summary>
    [ProtoContract]
    public class SigningDocument
    {
        /// <summary>UID объекта, к которому относится документ.</summary>
        [ProtoMember(1)]
        public Guid ObjectId { get; set; }

        /// <summary>UID файла.</summary>
        [ProtoMember(2)]
        public Guid FileId { get; set; }

        /// <summary>Имя файла документа.</summary>
        [ProtoMember(3)]
        public string DocumentFileName { get; set; }

        /// <summary>Id заявки на подписание.</summary>
        [ProtoMember(4)]
        public Guid SignatureRequestId { get; set; }

        /// <summary>
        /// Diagnostic text with both correlation GUIDs and the request id. The file name comes
        /// last, and an unset name prints as empty.
        /// </summary>
        public override string ToString() =>
            $"ObjectId: {ObjectId}, FileId: {FileId}, SignatureRequestId: {SignatureRequestId}, DocumentFileName: {DocumentFileName}";
    }
}
