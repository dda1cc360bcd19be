using System;
using System.Collections.Generic;
using System.Linq;
using PilotGoskey.Core;
using Welletec.Pilot.SDK;

namespace CryptoProvider.Goskey.Requests;

/// <summary>
/// Одна заявка Госключа для одного подписанта, либо ошибка, из-за которой её нет.
/// </summary>
public sealed class SendBatch
{
    public SendBatch(string signerName, SigningRequest request, string error = null)
    {
        SignerName = signerName;
        Request = request;
        Error = error;
    }

    public string SignerName { get; }

    public SigningRequest Request { get; }

    public string Error { get; }

    /// <summary>
    /// Packs each chosen signer's documents into requests (RequestPacker); a file too large for
    /// any request becomes a batch with its error. Requests are made as Sign makes them.
    /// </summary>
    public static IReadOnlyList<SendBatch> Build(IEnumerable<SignerGroup> signers, IPerson initiator, DateTime expirationUtc)
    {
        var batches = new List<SendBatch>();
        foreach (var signer in signers)
        {
            var packs = RequestPacker.Pack(signer.Requests, r => r.FileSize, out var tooLarge);
            batches.AddRange(packs.Select(pack => new SendBatch(signer.SignerName, GoskeyCryptoProvider.NewSigningRequest(
                initiator, signer.PersonId.Value, expirationUtc,
                pack.Select(r => (r.DocumentId, r.FileId, r.RequestId, r.FileName))))));
            batches.AddRange(tooLarge.Select(r => new SendBatch(signer.SignerName, null,
                $"файл «{r.FileName}» больше {RequestPacker.MaxDocumentBytes / (1024 * 1024)} МБ и не может быть отправлен")));
        }

        return batches;
    }
}
