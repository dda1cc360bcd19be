namespace CryptoProvider.Goskey.View
{
    /// <summary>Состояние строки хода выполнения.</summary>
    public enum ProgressMessageState
    {
        InProgress,
        Success,
        Error
    }
}
