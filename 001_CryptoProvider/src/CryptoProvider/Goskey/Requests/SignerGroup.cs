using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PilotGoskey.Core;
using Welletec.Pilot.SDK;

namespace CryptoProvider.Goskey.Requests;

/// <summary>
/// Запросы подписи, которые подписывает один человек; без человека — вакантная должность.
/// </summary>
public sealed class SignerGroup
{
    public SignerGroup(int? personId, string signerName)
    {
        PersonId = personId;
        SignerName = signerName;
    }

    public int? PersonId { get; }

    public string SignerName { get; }

    public List<string> Titles { get; } = new();

    public string PositionTitles => string.Join(", ", Titles);

    public List<PendingSignatureRequest> Requests { get; } = new();

    /// <summary>Почему подписанта нельзя выбрать; null — можно.</summary>
    public string UnavailableReason { get; set; }

    public bool IsAvailable => PersonId != null && UnavailableReason == null;

    /// <summary>
    /// Groups the requests by the person holding each requested position, in the order the
    /// requests come; every vacant position is a group of its own. The service says who has a
    /// SNILS, and the others are marked unavailable.
    /// </summary>
    public static async Task<IReadOnlyList<SignerGroup>> BuildAsync(
        IObjectsRepository repository, IGoskeyService service, IEnumerable<PendingSignatureRequest> requests)
    {
        var groups = new List<SignerGroup>();
        foreach (var position in requests.GroupBy(r => r.PositionId))
        {
            var unit = repository.GetOrganisationUnit(position.Key);
            var personId = unit?.PersonId;
            var group = personId == null ? null : groups.FirstOrDefault(g => g.PersonId == personId);
            if (group == null)
                groups.Add(group = new SignerGroup(personId, personId == null ? null : repository.GetPerson(personId.Value)?.DisplayName));
            group.Titles.Add(unit?.Title ?? position.Key.ToString());
            group.Requests.AddRange(position);
        }

        var check = new SnilsCheckRequest { PersonIds = groups.Where(g => g.PersonId != null).Select(g => g.PersonId.Value).ToList() };
        var withSnils = check.PersonIds.Count == 0 ? new List<int>() : (await service.CheckSnilsAsync(check)).PersonIdsWithSnils;
        foreach (var group in groups)
            group.UnavailableReason = group.PersonId == null ? "должность не занята"
                : withSnils.Contains(group.PersonId.Value) ? null : "нет СНИЛС";
        return groups;
    }
}
