using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using PilotGoskey.Core;
using PilotGoskeyServer;
using PilotGoskeyServer.Queue;
using PilotGoskeyServer.Settings;
using PilotGoskeyServer.Signers;
using Welletec.Pilot.DataClasses;

namespace PilotGoskey.Tests;

/// <summary>
/// The service's host with both stand-ins running, an organisation certificate in the user's store
/// and SNILS of the signers set.
/// </summary>
public sealed class SigningHosts : IAsyncLifetime
{
    public readonly StandIn Pilot = new("PilotServer/Server");
    /// <summary>
    /// Goskey keeps its data in a fresh temporary directory, so orders from earlier runs are not
    /// seen.
    /// </summary>
    public readonly StandIn Goskey = new("Goskey", "--DataDir", Directory.CreateTempSubdirectory("goskey-").FullName);
    public X509Certificate2 Certificate;
    public ServiceHost Host;

    public async Task InitializeAsync()
    {
        // The certificate is stored before the host starts so its thumbprint can be saved in the
        // settings.
        Certificate = Pki.AddOrganisationCertificate();
        Host = new ServiceHost(new() { ["Goskey:EpguBaseUrl"] = Goskey.Url, ["Goskey:EsiaHost"] = Goskey.Url });
        var settings = Host.Get<ISettingsStore>();
        await settings.SaveAsync(settings.Current with
        {
            Pilot = new PilotSettings { Url = Pilot.Url + "/pilot", Login = "goskey", Password = "goskey" },
            Goskey = new GoskeySettings { ApiKey = "standin-api-key", CertificateThumbprint = Certificate.Thumbprint },
        });
        // SNILS values for persons 2, 3 and 4, the signer ids the tests submit with.
        foreach (var (person, snils) in new[] { (2, "112-233-445 95"), (3, "123-456-789 64"), (4, "987-654-321 83") })
            await Host.Get<SnilsDirectory>().SetAsync(person, snils);
        // Tests must not submit before the Pilot connection reports Connected.
        await Until(() => Task.FromResult(Host.Get<IPilotConnectionProvider>().Status.State == PilotConnectionState.Connected));
    }

    /// <summary>
    /// Builds a one-document request whose ids end in the file or request digit. For example, file
    /// 1 gives object 22222222-2222-4222-8222-000000000001. File 1 is named "ПЗ-17.pdf" and any
    /// other is named "ВД-3.txt".
    /// </summary>
    public async Task<Guid> SubmitAsync(int signer, int request, int file, DateTime? expiration = null)
    {
        var document = new SigningDocument
        {
            ObjectId = Guid.Parse($"22222222-2222-4222-8222-00000000000{file}"),
            FileId = Guid.Parse($"33333333-3333-4333-8333-00000000000{file}"),
            SignatureRequestId = Guid.Parse($"44444444-4444-4444-8444-00000000000{request}"),
            DocumentFileName = file == 1 ? "ПЗ-17.pdf" : "ВД-3.txt",
        };
        return await Host.Get<IGoskeyService>().SubmitAsync(new SigningRequest
        {
            Documents = [document], Description = "Подписать", SignerPersonId = signer, InitiatorName = "Сидорова",
            ExpirationUtc = expiration ?? DateTime.UtcNow.AddDays(1),
        });
    }

    public Task<SigningJob> WaitAsync(Guid jobId, SigningJobState state) => WaitAsync(jobId, job => job.State == state);

    public async Task<SigningJob> WaitAsync(Guid jobId, Func<SigningJob, bool> until)
    {
        SigningJob job = null;
        // The last job fetched is kept in the captured variable, so the caller gets the state that
        // met the condition.
        await Until(async () => until(job = await Host.Get<SigningQueue>().GetAsync(jobId)));
        return job;
    }

    public async Task DecideAsync(SigningJob job, string decision)
    {
        using var http = new HttpClient();
        (await http.PostAsync($"{Goskey.Url}/standin/orders/{job.OrderId}/{decision}", null)).EnsureSuccessStatusCode();
    }

    public static async Task Until(Func<Task<bool>> condition, int seconds = 30)
    {
        // The condition is checked before each 200 ms delay, and the assertion fails once the
        // deadline has passed without it holding.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await condition(); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        Pilot.Dispose();
        Goskey.Dispose();
        Pki.Remove(Certificate);
    }
}

public class QueueTests(SigningHosts hosts) : IClassFixture<SigningHosts>
{
    [Fact]
    public async Task SignedOrder_IsWrittenIntoPilot_AndTheSameRequestCannotBeSignedTwice()
    {
        var jobId = await hosts.SubmitAsync(signer: 2, request: 1, file: 1);
        // The order only exists once the job reaches WaitingForSignature, so the decision must
        // wait for that state.
        await hosts.DecideAsync(await hosts.WaitAsync(jobId, SigningJobState.WaitingForSignature), "sign");

        var job = await hosts.WaitAsync(jobId, j => j.State.IsFinal());

        Assert.Equal(SigningJobState.Completed, job.State);
        Assert.Contains(job.Events, e => e.State == SigningJobState.SigningSaving);
        Assert.NotNull(job.Documents.Single().SavedToPilotUtc);
        var connection = hosts.Host.Get<IPilotConnectionProvider>().GetConnection();
        // Reads the document back from Pilot to find the signature request and the signature file
        // it points to.
        var files = ((INObject)(await connection.ServerApi.GetObjectsAsync([job.Documents[0].ObjectId])).Single()).ActualFileSnapshot.Files;
        var request = files.SelectMany(f => f.SignatureRequests).Single(r => r.Id == job.Documents[0].SignatureRequestId);
        // Signs holds file ids as strings, so the file id is compared as text.
        var signature = files.Single(f => f.Id.ToString() == request.Signs.Single());
        Assert.EndsWith($"{request.Id}.sig", signature.Name);
        Assert.Equal(CadesType.Cades4Time, request.LastSignCadesType);

        // Submitting the same signature request again is accepted and even signed in Goskey, but
        // saving fails because the request is already signed.
        var again = await hosts.SubmitAsync(signer: 2, request: 1, file: 1);
        await hosts.DecideAsync(await hosts.WaitAsync(again, SigningJobState.WaitingForSignature), "sign");
        var failed = await hosts.WaitAsync(again, j => j.State.IsFinal());
        Assert.Equal(SigningJobState.Failed, failed.State);
        Assert.Contains("ПЗ-17.pdf — запрос на подпись уже подписан", failed.LastError);
    }

    [Fact]
    public async Task RefusedOrder_EndsRejected()
    {
        var jobId = await hosts.SubmitAsync(signer: 4, request: 3, file: 2);
        await hosts.DecideAsync(await hosts.WaitAsync(jobId, SigningJobState.WaitingForSignature), "refuse");

        Assert.Equal(SigningJobState.Rejected, (await hosts.WaitAsync(jobId, j => j.State.IsFinal())).State);
    }

    [Fact]
    public async Task PassedDeadline_EndsExpired()
    {
        var jobId = await hosts.SubmitAsync(signer: 3, request: 2, file: 1, expiration: DateTime.UtcNow.AddSeconds(4));
        await hosts.WaitAsync(jobId, SigningJobState.WaitingForSignature);

        Assert.Equal(SigningJobState.Expired, (await hosts.WaitAsync(jobId, j => j.State.IsFinal())).State);
    }

    [Fact]
    public async Task StoppedGoskey_GivesRetries_ThatResumeWhenItIsBack()
    {
        // With Goskey stopped, sends fail and the job is rescheduled. The finally restarts it so
        // later tests on the shared fixture still have Goskey.
        hosts.Goskey.Stop();
        Guid jobId;
        try
        {
            jobId = await hosts.SubmitAsync(signer: 3, request: 2, file: 1);
            // Attempt 2 or more means at least one retry has been scheduled.
            var retried = await hosts.WaitAsync(jobId, j => j.Attempt >= 2);
            Assert.Equal(SigningJobState.Queued, retried.State);
            Assert.Contains("Повтор через", retried.Events.Last().Message);
        }
        finally
        {
            hosts.Goskey.Start();
        }
        // Once Goskey is back, the job must leave Queued and Sending and reach
        // WaitingForSignature.
        var resumed = await hosts.WaitAsync(jobId, j => j.State is not (SigningJobState.Queued or SigningJobState.Sending));
        Assert.Equal(SigningJobState.WaitingForSignature, resumed.State);
    }
}

/// <summary>Branches of the processor that the stand-ins cannot produce, with the gateway replaced.</summary>
public class ProcessorBranchTests
{
    /// <summary>
    /// Each call counts a send, checks that every document path exists on disk, and returns
    /// whatever the script gives.
    /// </summary>
    private sealed class Gateway(Func<Task<string>> send) : IGoskeyGateway
    {
        public int Sends;

        public Task<string> SendDocumentsForSigningAsync(IList<string> documentPaths, string snils, string description,
            DateTimeOffset expiration, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Sends);
            Assert.All(documentPaths, path => Assert.True(File.Exists(path)));
            return send();
        }

        /// <summary>
        /// Status 2 is always returned, so a sent job never advances past waiting.
        /// </summary>
        public Task<GoskeyOrderStatus> GetOrderStatusAsync(string orderId, CancellationToken cancellationToken) =>
            Task.FromResult(new GoskeyOrderStatus { StatusId = 2, StatusName = "Ожидает подписания" });

        /// <summary>
        /// Downloading is never reached in these tests.
        /// </summary>
        public Task<byte[]> DownloadDetachedSignatureAsync(long statusHistoryId, string documentFileName, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }

    private static async Task<ServiceHost> HostAsync(StandIn pilot, IGoskeyGateway gateway)
    {
        // The scripted gateway is registered as the IGoskeyGateway singleton.
        var host = new ServiceHost(services: s => s.AddSingleton(gateway));
        var settings = host.Get<ISettingsStore>();
        await settings.SaveAsync(settings.Current with { Pilot = new PilotSettings { Url = pilot.Url + "/pilot", Login = "goskey", Password = "goskey" } });
        await SigningHosts.Until(() => Task.FromResult(host.Get<IPilotConnectionProvider>().Status.State == PilotConnectionState.Connected));
        return host;
    }

    // The second job names a file that is not in the document's current version.
    private static SigningJobRequest Request(int file) => new(
        [new(Guid.Parse("22222222-2222-4222-8222-000000000001"), Guid.Parse($"33333333-3333-4333-8333-00000000000{file}"),
            Guid.Parse("44444444-4444-4444-8444-000000000001"), "ПЗ-17.pdf")],
        "112-233-445 95", "Подписать", DateTime.UtcNow.AddDays(1), null, "Сидорова");

    [Fact]
    public async Task UnknownOutcome_FailsTheJob_WithoutASecondSend_AndAChangedDocumentFails()
    {
        // Every send throws the outcome-unknown exception, whose message must become the job's
        // LastError.
        var gateway = new Gateway(() => throw new GoskeyOutcomeUnknownException("отправка в ЕПГУ не завершилась, заявка могла быть создана"));
        using var pilot = new StandIn("PilotServer/Server");
        await using var host = await HostAsync(pilot, gateway);
        var queue = host.Get<SigningQueue>();

        var sent = await queue.EnqueueAsync(Request(1));
        var changed = await queue.EnqueueAsync(Request(2));

        await SigningHosts.Until(async () => (await queue.GetAsync(sent)).State.IsFinal() && (await queue.GetAsync(changed)).State.IsFinal());
        // The extra wait leaves room for any retry, so a Sends count of 1 shows the send was never
        // repeated.
        await Task.Delay(2500);
        var job = await queue.GetAsync(sent);
        Assert.Equal((SigningJobState.Failed, "отправка в ЕПГУ не завершилась, заявка могла быть создана", 1),
            (job.State, job.LastError, gateway.Sends));
        var refused = await queue.GetAsync(changed);
        Assert.Equal((SigningJobState.Failed, "Файла нет в текущей версии документа"), (refused.State, refused.LastError));
    }

    [Fact]
    public async Task CancelWhileSending_Stands()
    {
        // The send stays pending until the test completes this source, holding the job in Sending.
        var release = new TaskCompletionSource<string>();
        using var pilot = new StandIn("PilotServer/Server");
        await using var host = await HostAsync(pilot, new Gateway(() => release.Task));
        var queue = host.Get<SigningQueue>();
        var jobId = await queue.EnqueueAsync(Request(1));
        await SigningHosts.Until(async () => (await queue.GetAsync(jobId)).State == SigningJobState.Sending);

        // The job is cancelled while the send is in flight, then the send completes with order
        // "1001". The job must stay Cancelled and keep no order id.
        await queue.CancelAsync(jobId);
        release.SetResult("1001");
        await Task.Delay(2500);

        var job = await queue.GetAsync(jobId);
        Assert.Equal((SigningJobState.Cancelled, null), (job.State, job.OrderId));
    }
}

/// <summary>An organisation certificate with a private key in the user's My store, as the CryptoPro store reads it.</summary>
internal static class Pki
{
    /// <summary>
    /// Builds a self-signed P-256 certificate whose subject has a common name, an organisation and
    /// an extra numeric-string attribute under the given OID. The certificate is put into
    /// CurrentUser\My with its private key.
    /// </summary>
    public static X509Certificate2 AddOrganisationCertificate()
    {
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName("ООО Тест");
        name.AddOrganizationName("ООО Тест");
        name.Add("1.2.643.100.4", "7700000001", System.Formats.Asn1.UniversalTagNumber.NumericString);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var made = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // The self-signed copy is exported to PFX and loaded back as exportable, so the stored
        // certificate carries its private key. The temporary key and copy are disposed.
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        return certificate;
    }

    /// <summary>
    /// Removes the certificate that AddOrganisationCertificate stored from the same user store.
    /// </summary>
    public static void Remove(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(certificate);
    }
}
