// Stand-in for the CryptoPro .NET SDK (certificates and stores): the members the service calls,
// done over .NET's X509Store and X509Certificate2. No GOST: keys are whatever .NET can use.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CryptoPro.Security.Cryptography.X509Certificates;

/// <summary>
/// Сертификат X.509 (заменитель): обычный <see cref="X509Certificate2"/> с закрытым ключом, если он есть.
/// </summary>
public class CpX509Certificate2 : X509Certificate2
{
    public CpX509Certificate2(X509Certificate2 certificate) : base(certificate)
    {
    }
}

/// <summary>
/// Набор сертификатов хранилища.
/// </summary>
public class CpX509Certificate2Collection : List<CpX509Certificate2>
{
    public CpX509Certificate2Collection()
    {
    }

    public CpX509Certificate2Collection(IEnumerable<CpX509Certificate2> certificates) : base(certificates)
    {
    }

    /// <summary>
    /// Поиск как у <see cref="X509Certificate2Collection.Find"/>; возвращает те же объекты.
    /// </summary>
    public CpX509Certificate2Collection Find(X509FindType findType, object findValue, bool validOnly)
    {
        var found = new X509Certificate2Collection(ToArray()).Find(findType, findValue, validOnly);
        return new CpX509Certificate2Collection(this.Where(c => found.Contains(c)));
    }
}

/// <summary>
/// Хранилище сертификатов. LocalMachine\My, которое .NET не открывает на Linux, читается как пустое.
/// </summary>
public class CpX509Store : IDisposable
{
    private readonly X509Store _store;

    public CpX509Store(StoreName storeName, StoreLocation storeLocation)
    {
        _store = new X509Store(storeName, storeLocation);
    }

    public CpX509Certificate2Collection Certificates { get; private set; } = new();

    public void Open(OpenFlags flags)
    {
        try
        {
            _store.Open(flags);
        }
        catch (CryptographicException) when (_store.Location == StoreLocation.LocalMachine && !OperatingSystem.IsWindows())
        {
            Certificates = new();
            return;
        }

        Certificates = new(_store.Certificates.Select(c => new CpX509Certificate2(c)));
    }

    public void Close() => _store.Close();

    public void Dispose() => _store.Dispose();
}
