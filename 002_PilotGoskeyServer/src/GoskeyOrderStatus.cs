namespace PilotGoskeyServer
{
    /// <summary>
    /// Текущее состояние заявки на подписание в Госключе.
    /// </summary>
    public class GoskeyOrderStatus
    {
        /// <summary>Статус не определён.</summary>
        public const int UNKNOWN = 0;

        /// <summary>Не поставлена в очередь.</summary>
        public const int UNQUEUED = 17;

        /// <summary>Документы подписаны.</summary>
        public const int SUCCESS = 3;

        /// <summary>В подписании отказано.</summary>
        public const int SIGNING_REJECTED = 4;

        /// <summary>Ошибка.</summary>
        public const int ERROR = 5;


        /// <summary>
        /// Код верхнего уровня.
        /// </summary>
        public string TopLevelCode { get; set; }

        /// <summary>
        /// Идентификатор заявки.
        /// </summary>
        public string OrderId { get; set; }

        /// <summary>
        /// Идентификатор статуса заявки.
        /// </summary>
        public int StatusId { get; set; }

        /// <summary>
        /// Текстовый статус для <see cref="StatusId"/>.
        /// </summary>
        public string StatusName { get; set; }

        /// <summary>
        /// Признак того, что статус заявки больше обновляться не будет.
        /// </summary>
        public bool IsFinal { get; set; }

        /// <summary>
        /// Идентификатор последнего добавления статуса в историю. Используется в запросе отделённой подписи.
        /// </summary>
        public long StatusHistoryId { get; set; }

        /// <summary>
        /// Дата и время последнего добавления статуса в историю.
        /// </summary>
        public string StatusDate { get; set; }

        /// <summary>
        /// Идентификатор статуса обработки.
        /// </summary>
        public int OrderStatusId { get; set; }

        /// <summary>
        /// Текстовый статус обработки.
        /// </summary>
        public string OrderStatusName { get; set; }
    }
}
