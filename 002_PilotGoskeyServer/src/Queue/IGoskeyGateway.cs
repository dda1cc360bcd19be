namespace PilotGoskeyServer.Queue;

/// <summary>Обращения очереди к Госключу.</summary>
public interface IGoskeyGateway
{
    /// <summary>Отправляет документы на подпись; возвращает номер заявки Госключа.</summary>
    Task<string> SendDocumentsForSigningAsync(IList<string> documentPaths, string snils, string description,
        DateTimeOffset expiration, CancellationToken cancellationToken);

    Task<GoskeyOrderStatus> GetOrderStatusAsync(string orderId, CancellationToken cancellationToken);

    Task<byte[]> DownloadDetachedSignatureAsync(long statusHistoryId, string documentFileName,
        CancellationToken cancellationToken);
}
