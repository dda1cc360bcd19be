/*
 * Tests two pieces of core code. RequestPacker.Pack splits items into ordered batches by a count
 * cap of twenty and a byte cap, and sets aside items that fit no request. The signing request and
 * status contracts must survive a protobuf round trip unchanged.
 */
using PilotGoskey.Core;
using ProtoBuf;


namespace PilotGoskey.Tests;

public class RequestPackerTests
{
    /// <summary>
    /// One mebibyte, so the sizes below read as multiples of 1,048,576 bytes.
    /// </summary>
    private const long MB = 1024 * 1024;

    [Fact]
    public void Pack_StartsNewRequestAfterTwentyDocuments()
    {
        // Forty-five items of one byte each hit only the count cap, giving batches of 20, 20 and
        // 5.
        var batches = RequestPacker.Pack(Enumerable.Range(1, 45), _ => 1, out var tooLarge);

        Assert.Equal(new[] { 20, 20, 5 }, batches.Select(b => b.Count));
        // Flattening the batches must give back 1..45 in order, so packing never reorders or drops
        // items.
        Assert.Equal(Enumerable.Range(1, 45), batches.SelectMany(b => b));
        Assert.Empty(tooLarge);
    }

    [Fact]
    public void Pack_KeepsTheReserveAndStartsNewRequestWhenNextItemWouldNotFit()
    {
        // The largest item that fits a request is the request limit less a 5 MB reserve.
        Assert.Equal(GoskeyLimits.MaxRequestBytes - 5 * MB, RequestPacker.MaxDocumentBytes);
        // 60 MB + 35 MB + (Max − 95 MB) adds up to exactly Max, so all three share one batch. The
        // 1-byte item would then exceed Max and opens a second batch, which the 10 MB item joins.
        var sizes = new[] { 60 * MB, 35 * MB, RequestPacker.MaxDocumentBytes - 95 * MB, 1, 10 * MB };

        var batches = RequestPacker.Pack(sizes, s => s, out var tooLarge);

        Assert.Equal(new[] { new[] { 60 * MB, 35 * MB, RequestPacker.MaxDocumentBytes - 95 * MB }, new[] { 1, 10 * MB } },
            batches.Select(b => b.ToArray()));
        Assert.Empty(tooLarge);
    }

    [Fact]
    public void Pack_SetsAsideItemsTooLargeForAnyRequest()
    {
        // Max + 1 fits no request and goes to tooLarge, while Max itself still fits. Since 1 + Max
        // and Max + 2 both exceed the cap, each of 1, Max and 2 ends up alone in its own batch,
        // still in input order.
        var sizes = new[] { 1, RequestPacker.MaxDocumentBytes + 1, RequestPacker.MaxDocumentBytes, 2 };

        var batches = RequestPacker.Pack(sizes, s => s, out var tooLarge);

        Assert.Equal(new[] { RequestPacker.MaxDocumentBytes + 1 }, tooLarge);
        Assert.Equal(new[] { new[] { 1L }, new[] { RequestPacker.MaxDocumentBytes }, new[] { 2L } }, batches.Select(b => b.ToArray()));
    }

    [Fact]
    public void Pack_EmptyInputGivesNoRequests()
    {
        // With no items, both the batch list and the set-aside list are empty.
        Assert.Empty(RequestPacker.Pack(Array.Empty<string>(), _ => 1, out var tooLarge));
        Assert.Empty(tooLarge);
    }
}

public class ContractTests
{
    /// <summary>
    /// Serializes into memory and rewinds to position 0 before reading, so Deserialize reads the
    /// message from its start.
    /// </summary>
    private static T RoundTrip<T>(T value)
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, value);
        stream.Position = 0;
        return Serializer.Deserialize<T>(stream);
    }

    [Fact]
    public void SigningRequest_SurvivesProtobuf()
    {
        var request = new SigningRequest
        {
            Description = "Договор",
            ExpirationUtc = new DateTime(2026, 12, 20, 10, 0, 0, DateTimeKind.Utc),
            InitiatorPersonId = 3,
            InitiatorName = "Иванов И. И.",
            SignerPersonId = 7,
        };
        request.Documents.Add(new SigningDocument { ObjectId = Guid.NewGuid(), FileId = Guid.NewGuid(), DocumentFileName = "a.pdf", SignatureRequestId = Guid.NewGuid() });
        request.Documents.Add(new SigningDocument { ObjectId = Guid.NewGuid(), FileId = Guid.NewGuid(), DocumentFileName = "b.txt", SignatureRequestId = Guid.NewGuid() });

        var copy = RoundTrip(request);

        Assert.Equal(request.Description, copy.Description);
        Assert.Equal(request.ExpirationUtc, copy.ExpirationUtc);
        Assert.Equal((3, "Иванов И. И.", 7), (copy.InitiatorPersonId, copy.InitiatorName, copy.SignerPersonId));
        // Documents are compared by their string forms, one by one in order.
        Assert.Equal(request.Documents.Select(d => d.ToString()), copy.Documents.Select(d => d.ToString()));
    }

    [Fact]
    public void SigningStatus_SurvivesProtobuf()
    {
        var status = new SigningStatus { JobId = Guid.NewGuid(), State = SigningState.Failed, IsFinal = true, OrderId = "42", Error = "ошибка" };
        status.Events.Add(new SigningStatusEvent { TimeUtc = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc), State = SigningState.Queued, Message = "В очереди" });
        status.Events.Add(new SigningStatusEvent { TimeUtc = new DateTime(2026, 12, 1, 0, 1, 0, DateTimeKind.Utc), State = SigningState.Cancelled, Message = "Отменена" });

        var copy = RoundTrip(status);

        // Tuples check every scalar field of the status in a single assertion.
        Assert.Equal((status.JobId, SigningState.Failed, true, "42", "ошибка"), (copy.JobId, copy.State, copy.IsFinal, copy.OrderId, copy.Error));
        Assert.Equal(status.Events.Select(e => (e.TimeUtc, e.State, e.Message)), copy.Events.Select(e => (e.TimeUtc, e.State, e.Message)));
    }
}
