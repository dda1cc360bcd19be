namespace PilotGoskeyServer.Signers;

/// <summary>Срез пользователя Pilot: id, ФИО, логин, должности и флаг удалённого пользователя.</summary>
public sealed record PilotPerson(int Id, string? Name, string? Login, IReadOnlyList<string> Positions, bool IsDeleted);
