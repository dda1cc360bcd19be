using System.Collections.Generic;
using ProtoBuf;

namespace PilotGoskey.Core
{
    /// <summary>
    /// Подмножество id физлиц из <see cref="SnilsCheckRequest"/>, у которых есть СНИЛС.
    /// </summary>
    [ProtoContract]
    public class SnilsCheckResult
    {
        /// <summary>
        /// Only ids taken from the request's PersonIds. Persons without СНИЛС are simply absent.
        /// </summary>
        [ProtoMember(1)]
        public List<int> PersonIdsWithSnils { get; set; } = new List<int>();
    }
}
