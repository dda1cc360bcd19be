using Microsoft.EntityFrameworkCore;
using PilotGoskeyServer.Data;

namespace PilotGoskeyServer.Signers;

/// <summary>Каталог СНИЛС сотрудников в БД сервера (<see cref="UserSnils"/>): связь id пользователя
/// Pilot с его СНИЛС.</summary>
public sealed class SnilsDirectory
{
	private readonly IDbContextFactory<GoskeyDbContext> _dbFactory;
	private readonly TimeProvider _time;

	public SnilsDirectory(IDbContextFactory<GoskeyDbContext> dbFactory, TimeProvider time)
	{
		_dbFactory = dbFactory;
		_time = time;
	}

	/// <summary>СНИЛС пользователя или <c>null</c>, если в каталоге сервера таковой не указан.</summary>
	public async Task<string?> FindAsync(int personId, CancellationToken cancellationToken = default)
	{
		await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
		// SingleOrDefaultAsync throws if more than one row has this PersonId.
		return await db.UserSnils.Where(x => x.PersonId == personId).Select(x => x.Snils).SingleOrDefaultAsync(cancellationToken);
	}

	/// <summary>Подмножество переданных id пользователей, у которых в каталоге сервера указан
	/// СНИЛС.</summary>
	public async Task<IReadOnlyCollection<int>> FilterWithSnilsAsync(IEnumerable<int> personIds,
		CancellationToken cancellationToken = default)
	{
		// Duplicates are removed before the list goes into the query. Ids with no catalog row are
		// simply left out, and empty input yields an empty result.
		var ids = personIds.Distinct().ToList();
		await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
		return await db.UserSnils.Where(x => ids.Contains(x.PersonId)).Select(x => x.PersonId).ToListAsync(cancellationToken);
	}

	/// <summary>Словарь «PersonId → СНИЛС» по всему каталогу.</summary>
	public async Task<IReadOnlyDictionary<int, string>> ListAsync(CancellationToken cancellationToken = default)
	{
		await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
		// ToDictionaryAsync throws on a repeated PersonId.
		return await db.UserSnils.AsNoTracking().ToDictionaryAsync(x => x.PersonId, x => x.Snils, cancellationToken);
	}

	/// <summary>Задаёт СНИЛС пользователя из UI; пустое/пробельное значение снимает привязку.
	/// Бросает <see cref="ArgumentException"/> для неверного СНИЛС или СНИЛС, занятого другим
	/// пользователем.</summary>
	public async Task SetAsync(int personId, string? snils, CancellationToken cancellationToken = default)
	{
		await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
		var record = await db.UserSnils.SingleOrDefaultAsync(x => x.PersonId == personId, cancellationToken);
		// A blank value clears the binding. With no existing row, nothing is saved.
		if (string.IsNullOrWhiteSpace(snils))
		{
			if (record is not null)
			{
				db.UserSnils.Remove(record);
				await db.SaveChangesAsync(cancellationToken);
			}
			return;
		}

		// Validation runs on the raw input, and only validated input is normalized.
		var error = Snils.Validate(snils);
		if (error is not null)
			throw new ArgumentException(error);

		var normalized = Snils.Normalize(snils);
		// The duplicate check uses the normalized form, so the same number in another format still
		// collides. The person's own row is excluded, so re-saving their current number passes.
		var takenByOther = await db.UserSnils.AnyAsync(x => x.Snils == normalized && x.PersonId != personId, cancellationToken);
		if (takenByOther)
			throw new ArgumentException("Этот СНИЛС уже указан у другого пользователя");

		if (record is null)
		{
			record = new UserSnils { PersonId = personId };
			db.UserSnils.Add(record);
		}
		// New and existing rows follow the same path, so UpdatedUtc is stamped on both add and
		// change.
		record.Snils = normalized;
		record.UpdatedUtc = _time.GetUtcNow().UtcDateTime;
		await db.SaveChangesAsync(cancellationToken);
	}
}
