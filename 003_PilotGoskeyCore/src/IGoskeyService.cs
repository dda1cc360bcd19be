using System;
using System.Threading.Tasks;

namespace PilotGoskey.Core
{
    /// <summary>
    /// Контракт сервиса подписания документов через Госключ.
    /// </summary>
    public interface IGoskeyService
    {
        /// <summary>
        /// Ставит заявку на подписание и возвращает её Id.
        /// </summary>
        Task<Guid> SubmitAsync(SigningRequest request);

        /// <summary>
        /// Снимок состояния заявки.
        /// </summary>
        Task<SigningStatus> GetStatusAsync(Guid jobId);

        /// <summary>
        /// Возвращает подмножество id физлиц, у которых есть СНИЛС.
        /// </summary>
        Task<SnilsCheckResult> CheckSnilsAsync(SnilsCheckRequest request);
    }
}
