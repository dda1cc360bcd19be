using System.Collections.Generic;
using ProtoBuf;

namespace PilotGoskey.Core
{
    /// <summary>
    /// Пакет id физлиц для проверки наличия СНИЛС.
    /// </summary>
    [ProtoContract]
    public class SnilsCheckRequest
    {
        /// <summary>
        /// Ids of persons to check. The result returns only those with СНИЛС.
        /// </summary>
        [ProtoMember(1)]
        public List<int> PersonIds { get; set; } = new List<int>();
    }
}
