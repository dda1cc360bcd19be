namespace PilotGoskey.Core
{
    /// <summary>Пределы заявки Госключа.</summary>
    public static class GoskeyLimits
    {
        /// <summary>Не больше 20 документов на заявку.</summary>
        public const int MaxDocumentsPerRequest = 20;

        /// <summary>Сумма документов заявки не больше 100 МБ (104857600 байт).</summary>
        public const long MaxRequestBytes = 104857600;
    }
}
