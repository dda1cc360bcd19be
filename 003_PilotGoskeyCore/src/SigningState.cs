namespace PilotGoskey.Core
{
    /// <summary>
    /// Состояние заявки.
    /// </summary>
    public enum SigningState
    {
        /// <summary>Поставлено в очередь и ждёт отправки.</summary>
        Queued = 0,

        /// <summary>В Госключ отправляется.</summary>
        Sending = 1,

        /// <summary>Заявка создана в Госключе, ждём подпись.</summary>
        WaitingForSignature = 2,

        /// <summary>Подписана.</summary>
        Signed = 3,

        /// <summary>Всё готово.</summary>
        Completed = 4,

        /// <summary>Отклонена.</summary>
        Rejected = 6,

        /// <summary>Истёк срок заявки.</summary>
        Expired = 7,
        /// <summary>
        /// Ended with an error, and the reason is in SigningStatus.Error. Values are serialized by
        /// number, so existing numbers must not change.
        /// </summary>
        Failed = 8,

        /// <summary>Отменена.</summary>
        Cancelled = 9,
    }
}
