namespace PilotGoskeyServer.Queue;

/// <summary>Документы Pilot: чтение файлов и запись подписей.</summary>
public interface IPilotDocuments
{
    /// <summary>Скачивает файл текущей версии документа.</summary>
    Task DownloadFileAsync(Guid objectId, Guid fileId, Stream destination, CancellationToken cancellationToken);

    /// <summary>Записывает подписи в документ; результаты идут в порядке подписей.</summary>
    Task<IReadOnlyList<SignatureWriteResult>> WriteSignaturesAsync(Guid objectId,
        IReadOnlyList<SignatureToWrite> signatures, CancellationToken cancellationToken);
}

/// <summary>Итог записи одной подписи.</summary>
public enum SignatureWriteResult
{
    Written,

    /// <summary>Файла больше нет в текущей версии документа.</summary>
    DocumentChanged,
    RequestNotFound,
    AlreadySigned,
}
