using System;

using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// One emoji reaction chip rendered under a message bubble.
/// <para>
/// A chip with <see cref="Count"/> greater than zero is rendered with the emoji and the count,
/// highlighted when the current user is part of the group (<see cref="ReactedByMe"/>).
/// Clicking a chip hands its key to the toggle callback supplied by the owner.
/// </para>
/// </summary>
public sealed partial class ReactionChipViewModel : ViewModelBase
{
	private readonly Action<string> _toggle;

	public ReactionChipViewModel(string key, string character, int count, bool reactedByMe, bool canToggle, Action<string> toggle)
	{
		// The callback is kept as given, and every click runs it with this chip's key. The owner
		// decides what a toggle does.
		_toggle = toggle;
		Key = key;
		// Prefer the canonical catalogue glyph — the server may echo a looser
		// encoding, and everybody must display the very same character.
		Character = ReactionKeys.Character(key) ?? (string.IsNullOrEmpty(character) ? key : character);
		Count = count;
		ReactedByMe = reactedByMe;
		// Count, ReactedByMe and CanToggle are read-only, so a changed reaction needs a new chip
		// rather than an update to this one.
		CanToggle = canToggle;
	}

	/// <summary>Emoji key of the reaction.</summary>
	public string Key { get; }

	/// <summary>Rendered emoji character for the chip.</summary>
	public string Character { get; }

	/// <summary>
	/// Aggregate number of users who reacted with this emoji.
	/// </summary>
	public int Count { get; }

	/// <summary>True when the current user is part of this reaction group.</summary>
	public bool ReactedByMe { get; }

	/// <summary>Whether clicking the chip toggles the reaction.</summary>
	public bool CanToggle { get; }

	/// <summary>
	/// Short label for assistive technology and tooltips — what the emoji means, since the
	/// glyph alone may be ambiguous to a screen reader.
	/// </summary>
	public string Name => Count > 0
		? L.ReactionChip(Key, Count, ReactedByMe)
		: L.ReactionName(Key);

	/// <summary>
	/// The generated ToggleCommand is disabled whenever CanToggle is false. CanToggle is fixed at
	/// construction, so the command state never changes for this chip.
	/// </summary>
	[CommunityToolkit.Mvvm.Input.RelayCommand(CanExecute = nameof(CanToggle))]
	private void Toggle() => _toggle(Key);
}
