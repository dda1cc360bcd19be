using PilotGoskeyServer.Queue;

namespace PilotGoskeyServer.Signers;

/// <summary>Сотрудники и должности Pilot.</summary>
public interface IPilotPeople
{
    /// <summary>
    /// Проверяет, что документы и запросы на подпись существуют и подписант занимает или замещает
    /// запрошенные должности. Бросает <see cref="ArgumentException"/>.
    /// </summary>
    Task<PilotSigner> CheckSignerAsync(IReadOnlyList<SigningJobDocumentRequest> documents, int signerPersonId,
        CancellationToken cancellationToken);

    /// <summary>Все сотрудники с их должностями, кроме учётной записи службы.</summary>
    Task<IReadOnlyList<PilotPerson>> LoadPeopleAsync(CancellationToken cancellationToken);
}

/// <summary>Проверенный подписант и заголовок задания, если запрос пришёл из задания.</summary>
public sealed record PilotSigner(int PersonId, string Name, string? TaskTitle);
