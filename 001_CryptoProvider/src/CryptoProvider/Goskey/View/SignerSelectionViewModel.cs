/*
 * View model for a dialog that shows documents and a choice of signer groups. Each SignerRow calls
 * back into OnSelectionChanged when its selection flips, which refreshes the tri-state
 * AllSelected, the counter text and the enabled state of Send. Send and Cancel both raise
 * CloseRequested with true or false, and Selected returns the chosen groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welletec.Pilot.SDK.Controls.Commands;
using CryptoProvider.Goskey.Requests;

namespace CryptoProvider.Goskey.View;

public class SignerSelectionViewModel : PropertyChangedBase
{
    public SignerSelectionViewModel(IReadOnlyList<DocumentRow> documents, IReadOnlyList<SignerGroup> signers)
    {
        Documents = documents;
        Signers = signers.Select(s => new SignerRow(s, OnSelectionChanged)).ToList();
        SendCommand = new DelegateCommand(
            () => CloseRequested?.Invoke(this, true),
            () => Signers.Any(s => s.IsSelected));
        CancelCommand = new DelegateCommand(() => CloseRequested?.Invoke(this, false));
    }

    public event EventHandler<bool> CloseRequested;

    public IReadOnlyList<DocumentRow> Documents { get; }

    public IReadOnlyList<SignerRow> Signers { get; }

    public bool HasAvailable => Signers.Any(s => s.IsAvailable);

    /// <summary>
    /// Counts only available rows: false when none are selected, null (indeterminate) when some
    /// are, and true when all are. With no available rows at all it is false.
    /// </summary>
    public bool? AllSelected
    {
        get
        {
            var available = Signers.Where(s => s.IsAvailable).ToList();
            var selected = available.Count(s => s.IsSelected);
            if (selected == 0)
                return false;
            if (selected != available.Count)
                return null;
            return true;
        }
        set
        {
            // Assigning true selects every available row; false or null clears them, and
            // unavailable rows stay unselected.
            foreach (var signer in Signers.Where(s => s.IsAvailable))
                signer.IsSelected = value == true;
        }
    }

    /// <summary>
    /// For example, 2 selected rows out of 5 available ones read "Выбрано: 2 из 5".
    /// </summary>
    public string Counter => $"Выбрано: {Signers.Count(s => s.IsSelected)} из {Signers.Count(s => s.IsAvailable)}";

    public DelegateCommand SendCommand { get; }

    public DelegateCommand CancelCommand { get; }

    public IReadOnlyList<SignerGroup> Selected =>
        Signers.Where(s => s.IsSelected).Select(s => s.Group).ToList();

    private void OnSelectionChanged()
    {
        NotifyOfPropertyChange(nameof(AllSelected));
        NotifyOfPropertyChange(nameof(Counter));
        SendCommand.RaiseCanExecuteChanged();
    }
}

public class DocumentRow
{
    public DocumentRow(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

public class SignerRow : PropertyChangedBase
{
    private readonly Action _selectionChanged;
    private bool _isSelected;

    public SignerRow(SignerGroup group, Action selectionChanged)
    {
        Group = group;
        _selectionChanged = selectionChanged;
    }

    public SignerGroup Group { get; }

    /// <summary>
    /// Reports a vacant position when PersonId is null; otherwise the signer's name, followed by
    /// the unavailability reason in brackets when one is set.
    /// </summary>
    public string Name => Group.PersonId is null
        ? "Должность не занята"
        : Group.UnavailableReason is null ? Group.SignerName : $"{Group.SignerName} ({Group.UnavailableReason})";

    public string Position => Group.PositionTitles;

    public bool IsAvailable => Group.IsAvailable;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // An unavailable row can never become selected, so assigning true to it changes
            // nothing and raises nothing.
            var selected = value && IsAvailable;
            // Returning early when nothing changes keeps the callback from firing for rows whose
            // state stays the same.
            if (selected == _isSelected)
                return;
            _isSelected = selected;
            NotifyOfPropertyChange(nameof(IsSelected));
            _selectionChanged();
        }
    }
}
