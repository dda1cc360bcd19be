/*
 * Tests GoskeyCryptoProvider's reading of signatures, made with the shared Pki fixture whose root
 * is trusted for the run, and its algorithm checks. Each test records the provider's callbacks in
 * a Listener and asserts on their order and text. Unit 7 in the host supplies the position title
 * that ReadSignature adds to the signer's name.
 */
using System;
using System.IO;
using System.Text;
using CryptoProvider.Goskey;
using Org.BouncyCastle.Utilities.Encoders;
using Welletec.Pilot.SDK;
using Xunit;

namespace CryptoProvider.Tests;

/// <summary>
/// xUnit builds one Pki for all tests in this class and disposes it after them, so keys are
/// generated once and the root leaves the store at the end.
/// </summary>
public class SignatureTests : IClassFixture<Pki>
{
    private static readonly byte[] Document = Encoding.UTF8.GetBytes("Договор № 1");
    private readonly Pki _pki;
    private readonly Repository _host = new();

    public SignatureTests(Pki pki)
    {
        _pki = pki;
        // Position 7 is the one used by ReadSignature's requests; its title appears in brackets
        // after the signer's name.
        _host.Units[7] = new Unit("Бухгалтерия", 2);
    }

    [Fact]
    public void ReadSignature_ReportsValidCadesT()
    {
        // Time-stamped, so the reported date should be StampTime from the token, in local time
        // with the general short pattern, not the moment of signing.
        var calls = ReadSignature(Document, _pki.Sign(Document, timeStamp: true));

        // Mono's chain engine rejects the critical extended key usage that a time-stamping
        // certificate must carry, so whether "certificate" follows depends on the runtime.
        Assert.Equal(new[] { "name:Иванов Иван Иванович (Бухгалтерия)", "date:" + Pki.StampTime.ToLocalTime().ToString("g"), "valid" }, calls.GetRange(0, 3));
        Assert.Equal("completed", calls[calls.Count - 1]);
    }

    [Fact]
    public void ReadSignature_ReportsAlteredDocumentInvalid()
    {
        // One text is signed and another verified, so the digest check must fail. Only two entries
        // result, and the first names message-digest.
        var calls = ReadSignature(Encoding.UTF8.GetBytes("Договор № 2"), _pki.Sign(Document, timeStamp: true));

        Assert.Equal(2, calls.Count);
        Assert.StartsWith("invalid:message-digest", calls[0]);
    }

    [Fact]
    public void ReadSignature_TimeStampAuthorityWithoutTrustedChainLeavesCertificateUnconfirmed()
    {
        var calls = ReadSignature(Document, _pki.Sign(Document, timeStamp: true, tsa: _pki.UntrustedTsa));

        Assert.Contains("valid", calls);
        Assert.DoesNotContain("certificate", calls);
    }

    [Fact]
    public void ReadSignature_WithoutSignatureFileReportsNothing()
    {
        var request = new Request { PositionId = 7, LastSignCadesType = CadesType.CAdES_T };
        var listener = new Listener();

        // The request names no sign, so there is no signature file to read, and the listener hears
        // nothing, not even completed.
        Provider().ReadSignature(new Obj(), new MemoryStream(Document), new Obj(), request, listener);

        Assert.Empty(listener.Calls);
    }

    [Fact]
    public void ReadImportedSignature_ReportsValidBes()
    {
        var listener = new Listener();

        Provider().ReadImportedSignature(new MemoryStream(Document), Base64.Encode(_pki.Sign(Document, timeStamp: false)), listener);

        Assert.Equal("name:Иванов Иван Иванович", listener.Calls[0]);
        // Without a time-stamp the reported time is not fixed by the test, so only today's date
        // part is compared.
        Assert.StartsWith("date:" + DateTime.Now.ToString("d"), listener.Calls[1]);
        // The OID expected is that of the RSA keys Pki generates.
        Assert.Equal(new[] { "valid", "certificate", "cades:" + CadesType.CAdES_BES, "oid:1.2.840.113549.1.1.1", "completed" }, listener.Calls.GetRange(2, 5));
    }

    [Fact]
    public void ReadImportedSignature_SignedPolicyMakesEpes()
    {
        var listener = new Listener();

        Provider().ReadImportedSignature(new MemoryStream(Document), Base64.Encode(_pki.Sign(Document, false, policy: true)), listener);

        Assert.StartsWith("date:" + DateTime.Now.ToString("d"), listener.Calls[1]);
        Assert.Contains("cades:" + CadesType.CAdES_EPES, listener.Calls);
    }

    [Fact]
    public void ReadImportedSignature_UntrustedCertificateIsNotValid()
    {
        var listener = new Listener();

        Provider().ReadImportedSignature(new MemoryStream(Document), Base64.Encode(_pki.Sign(Document, false, _pki.Stranger)), listener);

        // Stranger is self-signed and outside the trusted store: the signature verifies, so valid
        // appears, but the certificate is not confirmed.
        Assert.Contains("valid", listener.Calls);
        Assert.DoesNotContain("certificate", listener.Calls);
    }

    [Fact]
    public void ReadImportedSignature_ReportsBrokenSignatureInvalid()
    {
        var listener = new Listener();

        // A Base64 value that is not a valid signature should give exactly two entries, the first
        // reporting invalid.
        Provider().ReadImportedSignature(new MemoryStream(Document), Encoding.ASCII.GetBytes("bm90IGEgQ01T"), listener);

        Assert.Equal(2, listener.Calls.Count);
        Assert.StartsWith("invalid:", listener.Calls[0]);
    }

    /// <summary>
    /// Accepts both OIDs and the provider's name; rejects a plain algorithm name, an unknown OID
    /// and an empty string.
    /// </summary>
    [Theory]
    [InlineData("1.2.643.7.1.1.1.1", true)]
    [InlineData("2.16.840.1.101.3.4.2.1", true)]
    [InlineData("GoskeyCryptoProvider", true)]
    [InlineData("SHA256", false)]
    [InlineData("1.2.3.4.5", false)]
    [InlineData("", false)]
    public void IsAlgorithmSupported_ByOid(string oid, bool supported)
    {
        Assert.Equal(supported, Provider().IsAlgorithmSupported(oid));
    }

    [Fact]
    public void IsAlgorithmSupported_BySignerKeyOfSignature()
    {
        Assert.True(Provider().IsAlgorithmSupported(Base64.Encode(_pki.Sign(Document, false))));
        // Base64 input is read as a signature and judged by its signer's key. Bytes that form no
        // signature give false rather than throwing.
        Assert.False(Provider().IsAlgorithmSupported(Encoding.ASCII.GetBytes("AAAA")));
    }

    /// <summary>
    /// A new provider for each call, with the repository acting as both object repository and file
    /// provider.
    /// </summary>
    private GoskeyCryptoProvider Provider() => new(_host, _host);

    /// <summary>The client's call: the signature file, named by the request's last sign, holds Base64.</summary>
    private System.Collections.Generic.List<string> ReadSignature(byte[] document, byte[] signature)
    {
        var signatureFile = new FileItem { Name = "sign.sig" };
        // The file holds Base64 text of the signature, stored under the file's id so that OpenRead
        // finds it.
        _host.Contents[signatureFile.Id] = Encoding.ASCII.GetBytes(Convert.ToBase64String(signature));
        // The Signs entry is the signature file's id as a string, which matches the file in the
        // object's Files.
        var request = new Request { PositionId = 7, LastSignCadesType = CadesType.CAdES_T, Signs = { signatureFile.Id.ToString() } };
        var listener = new Listener();

        Provider().ReadSignature(new Obj(), new MemoryStream(document), new Obj { Files = { signatureFile } }, request, listener);
        return listener.Calls;
    }
}
