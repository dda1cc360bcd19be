namespace PilotGoskey.Core
{
    /// <summary>Общие константы продукта.</summary>
    public static class Const
    {
        /// <summary>Имя продукта.</summary>
        public const string ProductName = "Pilot-Goskey-Server";
    }
}
