using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using Welletec.Pilot.SDK;

namespace SignatureCheck;

/// <summary>
/// The desktop client's part of a signature check: composes the plug-in through MEF, hands it a
/// document and its signature file (Base64 text, as stored in Pilot) and prints what it reports.
/// Usage: SignatureCheck.exe document signature-file [CAdES type, CAdES_T by default]
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: SignatureCheck.exe <document> <signature file> [CAdES_BES|CAdES_T]");
            return 2;
        }

        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CryptoProvider.dll"));
        using var container = new CompositionContainer(new AggregateCatalog(new TypeCatalog(LoadableTypes(plugin)), new TypeCatalog(typeof(Host))));
        var provider = container.GetExportedValue<ICryptoProvider>();

        var signature = new HostFile(args[1]);
        var request = new HostRequest(signature.Id, args.Length > 2 ? (CadesType)Enum.Parse(typeof(CadesType), args[2]) : CadesType.CAdES_T);
        var listener = new ConsoleListener();
        using (var document = File.OpenRead(args[0]))
            provider.ReadSignature(null, document, new HostSnapshot(signature), request, listener);
        return listener.Valid ? 0 : 1;
    }

    /// <summary>
    /// The catalog an AssemblyCatalog would build. Mono has no WPF, so there the plug-in's
    /// windows do not load and are left out; its other parts load as in the client.
    /// </summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(Loads).ToList();
        }

        static bool Loads(Type type)
        {
            try
            {
                return type?.GetProperties() != null;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }
    }
}

/// <summary>What the client exports to plug-ins: its files and its repository.</summary>
[Export(typeof(IFileProvider))]
[Export(typeof(IObjectsRepository))]
internal sealed class Host : IFileProvider, IObjectsRepository
{
    public Stream OpenRead(IFile file) => File.OpenRead(((HostFile)file).Path);

    public T GetServerCommandProxy<T>(string name) where T : class => null;

    public IOrganisationUnit GetOrganisationUnit(int id) => null;

    public IObservable<IDataObject> SubscribeObjects(IEnumerable<Guid> ids) => throw new NotSupportedException();

    public IPerson GetCurrentPerson() => throw new NotSupportedException();

    public IPerson GetPerson(int id) => throw new NotSupportedException();
}

internal sealed class HostFile : IFile
{
    public HostFile(string path) => Path = path;
    public string Path { get; }
    public Guid Id { get; } = Guid.NewGuid();
    public string Name => System.IO.Path.GetFileName(Path);
    public long Size => new FileInfo(Path).Length;
    public IEnumerable<ISignatureRequest> SignatureRequests => Array.Empty<ISignatureRequest>();
}

internal sealed class HostSnapshot : IFilesSnapshot
{
    public HostSnapshot(IFile file) => Files = new[] { file };
    public IEnumerable<IFile> Files { get; }
}

/// <summary>A signed request: its last sign names the signature file.</summary>
internal sealed class HostRequest : ISignatureRequest
{
    public HostRequest(Guid signatureFileId, CadesType cadesType)
    {
        Signs = new[] { signatureFileId.ToString() };
        LastSignCadesType = cadesType;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public Guid ObjectId => Guid.Empty;
    public int PositionId => 0;
    public IEnumerable<string> Signs { get; }
    public string PublicKeyOid => null;
    public CadesType LastSignCadesType { get; }
}

internal sealed class ConsoleListener : IReadSignatureListener
{
    public bool Valid { get; private set; }
    public void SetSignerName(string name) => Console.WriteLine("Подписант: " + name);
    public void SetSignerRole(string role) => Console.WriteLine("Роль: " + role);
    public void SetSignDate(string date) => Console.WriteLine("Дата подписи: " + date);
    public void SignatureIsValid()
    {
        Valid = true;
        Console.WriteLine("Подпись верна");
    }

    public void SignatureIsInvalid(string error) => Console.WriteLine("Подпись неверна: " + error);
    public void CertificateIsValid() => Console.WriteLine("Сертификат действителен");
    public void ReadCompleted() => Console.WriteLine("Проверка завершена");
}
