/*
 * Tests how signature requests are gathered from a process tree, grouped by the person holding
 * each position, and packed into send batches. The in-memory Repository serves as the host. xUnit
 * creates a new instance of the class for each test, so every test fills its own _host.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CryptoProvider.Goskey.Requests;
using PilotGoskey.Core;
using Welletec.Pilot.SDK;
using Xunit;

namespace CryptoProvider.Tests;

public class RequestsTests
{
    private readonly Repository _host = new();

    [Fact]
    public async Task FindAsync_CollectsUnsignedRequestsOfTheProcess()
    {
        // The tree: workflow holds stage and contract as children, and stage holds task. Act hangs
        // off workflow as an initiator attachment. Contract, deleted and an unknown id hang off
        // task as task attachments.
        var workflow = Add(new Obj { TypeName = "workflow_approval" });
        var stage = Add(new Obj { TypeName = "stage_one" });
        var task = Add(new Obj { TypeName = "task_sign" });
        var contract = Add(new Obj { DisplayName = "Договор" });
        var act = Add(new Obj { DisplayName = "Акт" });
        var deleted = Add(new Obj { DisplayName = "Удалённый", Deleted = ObjectState.InRecycleBin });
        workflow.Children.AddRange(new[] { stage.Id, contract.Id });
        stage.Children.Add(task.Id);
        workflow.Relations.Add(new Rel(ObjectRelationType.TaskInitiatorAttachment, act.Id));
        task.Relations.AddRange(new IRelation[]
        {
            new Rel(ObjectRelationType.TaskAttachments, contract.Id), new Rel(ObjectRelationType.TaskAttachments, deleted.Id),
            new Rel(ObjectRelationType.TaskAttachments, Guid.NewGuid())
        });
        // Only wanted and fromWorkflow should be found. The signed request, the one addressed to
        // an unrelated object and the one on the object in the recycle bin are all expected to be
        // left out.
        var wanted = new Request { ObjectId = task.Id, PositionId = 5 };
        var fromWorkflow = new Request { ObjectId = workflow.Id };
        contract.Files.Add(new FileItem { SignatureRequests = { wanted, new Request { ObjectId = task.Id, Signs = { "signed" } }, new Request { ObjectId = Guid.NewGuid() } } });
        act.Files.Add(new FileItem { SignatureRequests = { fromWorkflow } });
        deleted.Files.Add(new FileItem { SignatureRequests = { new Request { ObjectId = task.Id } } });

        var found = await PendingSignatureRequests.FindAsync(_host, workflow);

        // Both sides are sorted because the order FindAsync returns is not what is asserted.
        Assert.Equal(new[] { wanted.Id, fromWorkflow.Id }.OrderBy(id => id), found.Select(r => r.RequestId).OrderBy(id => id));
        var fromTask = found.Single(r => r.RequestId == wanted.Id);
        // DocumentName comes from the attached object's display name, not from the file name.
        Assert.Equal(("Договор", 5, contract.Files[0].Id), (fromTask.DocumentName, fromTask.PositionId, fromTask.FileId));
    }

    [Fact]
    public async Task SignerGroups_ByPersonWithSnilsVacantAndWithout()
    {
        _host.Units[1] = new Unit("Директор", 10);
        _host.Units[2] = new Unit("Главный инженер", 10);
        _host.Units[3] = new Unit("Бухгалтер", 11);
        _host.Units[4] = new Unit("Юрист", null);
        _host.People[10] = new Person(10, "Петров");
        _host.People[11] = new Person(11, "Сидоров");
        var service = new Service { WithSnils = { 10 } };

        // Positions 1 and 2 belong to person 10, who has a SNILS; position 3 belongs to person 11,
        // who has none; position 4 is vacant. Position 1 is listed twice, so person 10 gets three
        // requests, and groups follow the order in which people first appear.
        var groups = await SignerGroup.BuildAsync(_host, service, new[] { 1, 3, 2, 4, 1 }.Select(p => Pending(p)));

        Assert.Equal(new int?[] { 10, 11, null }, groups.Select(g => g.PersonId));
        Assert.Equal(("Петров", "Директор, Главный инженер", 3, true), (groups[0].SignerName, groups[0].PositionTitles, groups[0].Requests.Count, groups[0].IsAvailable));
        Assert.Equal(("нет СНИЛС", false), (groups[1].UnavailableReason, groups[1].IsAvailable));
        Assert.Equal(("Юрист", false), (groups[2].PositionTitles, groups[2].IsAvailable));
    }

    [Fact]
    public async Task SignerGroups_OnlyVacantPositionsAskNoService()
    {
        // With no service at all, vacant positions must still group. Position 9 has no unit, so
        // its title falls back to its number.
        var groups = await SignerGroup.BuildAsync(_host, null, new[] { Pending(9), Pending(9) });

        Assert.Equal(("9", 2, false), (groups.Single().PositionTitles, groups.Single().Requests.Count, groups.Single().IsAvailable));
    }

    [Fact]
    public void SendBatches_PackTwentyPerRequestAndSetTooLargeFilesApart()
    {
        var signer = new SignerGroup(10, "Петров");
        // 21 ordinary requests plus one file one byte over the limit, inserted at index 3. The 21
        // split into batches of 20 and 1, and the large file becomes a third batch with no request
        // and an error naming the file.
        signer.Requests.AddRange(Enumerable.Range(0, 21).Select(_ => Pending(1)));
        signer.Requests.Insert(3, Pending(1, "big.pdf", RequestPacker.MaxDocumentBytes + 1));
        var expires = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        var batches = SendBatch.Build(new[] { signer }, new Person(1, "Инициатор"), expires);

        Assert.Equal(new[] { 20, 1 }, batches.Take(2).Select(b => b.Request.Documents.Count));
        var request = batches[0].Request;
        Assert.Equal((1, "Инициатор", 10, expires), (request.InitiatorPersonId, request.InitiatorName, request.SignerPersonId, request.ExpirationUtc));
        var document = request.Documents[0];
        Assert.Equal((signer.Requests[0].FileId, signer.Requests[0].RequestId), (document.FileId, document.SignatureRequestId));
        // The name sent is a 36-character id keeping the .docx extension, not the original file
        // name.
        Assert.Matches("^[0-9a-f-]{36}\\.docx$", document.DocumentFileName);
        Assert.Equal(("Петров", null), (batches[2].SignerName, batches[2].Request));
        Assert.Contains("big.pdf", batches[2].Error);
        Assert.Equal(3, batches.Count);
    }

    /// <summary>
    /// Stores the object in the repository and returns it typed as Obj, so the test can keep
    /// editing its children, relations and files.
    /// </summary>
    private Obj Add(Obj obj) => (Obj)(_host.Objects[obj.Id] = obj);

    /// <summary>
    /// Each call creates new objects, so requests stay distinct even when their positions are
    /// equal.
    /// </summary>
    private static PendingSignatureRequest Pending(int position, string file = "Письмо.docx", long size = 1000) =>
        new(new Obj { DisplayName = "Документ" }, new FileItem { Name = file, Size = size }, new Request { PositionId = position });
}
