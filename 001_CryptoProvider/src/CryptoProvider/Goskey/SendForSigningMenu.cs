using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CryptoProvider.Goskey.Requests;
using CryptoProvider.Goskey.View;
using PilotGoskey.Core;
using Welletec.Pilot.SDK;
using Welletec.Pilot.SDK.Menu;
using Welletec.Pilot.Theme.Tools;
using IDataObject = Welletec.Pilot.SDK.IDataObject;

namespace CryptoProvider.Goskey;

/// <summary>
/// Пункт меню процесса, этапа или задания: отправить неподписанные запросы подписи процесса
/// их подписантам через Госключ. Виден только инициатору.
/// </summary>
[Export(typeof(IMenu<ObjectsViewContext>))]
public class SendForSigningMenu : IMenu<ObjectsViewContext>
{
    private const string ItemName = "GoskeySendForSigning";
    private const string Caption = "Госключ";
    private readonly IObjectsRepository _repository;
    private readonly IGoskeyService _goskeyService;

    [ImportingConstructor]
    public SendForSigningMenu(IObjectsRepository repository)
    {
        _repository = repository;
        _goskeyService = repository.GetServerCommandProxy<IGoskeyService>(Const.ProductName);
    }

    public void Build(IMenuBuilder builder, ObjectsViewContext context)
    {
        // With zero or several objects selected, null is passed to the checks, so the item is
        // offered only for a single selection.
        var selected = context.SelectedObjects.Count == 1 ? context.SelectedObjects[0] : null;
        if (PendingSignatureRequests.IsProcessOrTask(selected) && PendingSignatureRequests.IsInitiator(selected, _repository.GetCurrentPerson()))
            builder.AddItem(ItemName, "Отправить на подпись в Госключ");
    }

    /// <summary>
    /// Menu callbacks return void, so this is async void. Every exception from SendAsync is caught
    /// here, because one escaping an async void method would be raised on the dispatcher.
    /// </summary>
    public async void OnMenuItemClick(string name, ObjectsViewContext context)
    {
        if (name != ItemName)
            return;
        try
        {
            // Index 0 relies on Build having added the item only when exactly one object was
            // selected.
            await SendAsync(context.SelectedObjects[0]);
        }
        catch (Exception ex)
        {
            MessageBox.Show(LayoutHelper.GetOwnerWindow(), ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task SendAsync(IDataObject process)
    {
        // The dialog lists documents in NaturalComparer order of their names.
        var pending = (await PendingSignatureRequests.FindAsync(_repository, process))
            .OrderBy(r => r.DocumentName, NaturalComparer.Instance).ToList();
        if (pending.Count == 0)
        {
            MessageBox.Show(LayoutHelper.GetOwnerWindow(), "Неподписанных запросов подписи нет", Caption);
            return;
        }

        var groups = await SignerGroup.BuildAsync(_repository, _goskeyService, pending);
        // One row per document id, named after its first request. Several requests on the same
        // document give one row.
        var documents = pending.GroupBy(r => r.DocumentId).Select(d => new DocumentRow(d.First().DocumentName)).ToList();
        var selection = new SignerSelectionViewModel(documents, groups);
        var selectionView = new SignerSelectionView { DataContext = selection, Owner = LayoutHelper.GetOwnerWindow() };
        var send = false;
        // send stays false unless CloseRequested reports ok. Closing the window any other way
        // sends nothing.
        selection.CloseRequested += (s, ok) =>
        {
            send = ok;
            selectionView.Close();
        };
        selectionView.ShowDialog();
        if (!send)
            return;

        // The deadline is the current UTC time plus SigningLifetime.
        var batches = SendBatch.Build(selection.Selected, _repository.GetCurrentPerson(), DateTime.UtcNow.Add(GoskeyCryptoProvider.SigningLifetime));
        var vm = new GoskeySendViewModel(batches, _goskeyService);
        var view = new GoskeySigningView { DataContext = vm, Owner = LayoutHelper.GetOwnerWindow() };
        var sending = new CancellationTokenSource();
        // Closing the signing window cancels the running send loop.
        view.Closed += (s, e) => sending.Cancel();
        // As in Sign: the loop is queued before ShowDialog blocks and runs in the dialog's loop.
        _ = Application.Current.Dispatcher.InvokeAsync(() => vm.RunAsync(sending.Token));
        view.ShowDialog();
    }
}
