/*
 * Keeps per-message reaction counts in `_reactions`, visitor read marks in `_readByVisitor` and
 * pending toggles in `_reactionsInFlight`, and pushes all three to message items through
 * `ApplyMessageState`. Realtime events and responses to the user's own toggles adjust counts
 * locally; unreadable events or responses trigger a reload of the conversation instead. A history
 * load replaces the reaction map, and a change that arrives during a load schedules at most one
 * extra reload.
 */
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel
{
    /// <summary>
    /// Reactions need a conversation, a writable tenant and an unlocked reactions feature; a plan
    /// error during a toggle locks it.
    /// </summary>
    public bool CanReactInConversation => Conversation is not null
        && !_context.IsTenantReadOnly
        && !_context.IsLocked("reactions");

    public void OnReaction(ReactionEvent reaction)
    {
        if (reaction.Action is null)
        {
            // Запись, которую платформа не смогла прочитать: число реакций
            // стало неизвестно, счетчик на этом сообщении — тоже. Перечитать
            // беседу — единственный верный ответ клиента.
            if (!_context.IsPaused)
            {
                _ = ReloadAsync();
            }
            return;
        }
        // Any action other than "add" is treated as a removal.
        var adding = reaction.Action == "add";
        // An event for the user's own reaction goes through `ApplyOwn`, which ignores it when the
        // toggle response already set the same state.
        if (reaction.ReactorType == "agent" && _context.Me.Is(reaction.ReactorId))
        {
            // Свою реакцию знает только ответ на переключение — если его уже
            // обработали раньше, второй ответ не меняет счетчик.
            ApplyOwn(reaction.MessageId, reaction.Emoji, reacted: adding, reaction.EmojiChar);
        }
        else
        {
            ApplyOther(reaction.MessageId, reaction.Emoji, added: adding, reaction.EmojiChar);
        }
    }

    public void OnVisitorRead(ReadEvent read)
    {
        // Kept in the set so messages loaded later still show as read when `ApplyMessageState`
        // runs.
        _readByVisitor.UnionWith(read.MessageIds);
        foreach (var item in Messages)
        {
            if (read.MessageIds.Contains(item.Id))
            {
                item.ApplyRead(true);
            }
        }
    }

    /// <summary>
    /// Fire and forget: errors are reported inside `ToggleReactionAsync`.
    /// </summary>
    private void ToggleReaction(MessageItemViewModel item, string emoji)
        => _ = ToggleReactionAsync(item, emoji);

    /// <summary>
    /// Sends one toggle per message and emoji at a time and applies the returned action as the
    /// user's own reaction.
    /// </summary>
    private async Task ToggleReactionAsync(MessageItemViewModel item, string emoji)
    {
        // Событие из буфера сообщения может отцепиться при пейджинге, пока
        // запрос еще в полете: тогда и применение, и очистка занятости идут
        // мимо ожидаемого сообщения — важнее не потерять освобождение занятости.
        var messageId = item.Id;
        // `Add` returns false when the same message and emoji are already pending, so a repeated
        // click while the request is in flight is ignored.
        if (!CanReactInConversation || !item.AcceptsReactions
            || !ReactionKeys.IsKnown(emoji) || !_reactionsInFlight.Add((messageId, emoji)))
        {
            return;
        }
        // Refreshes the item immediately so it can show the emoji as busy.
        ApplyReactionsTo(messageId);
        try
        {
            var toggle = await _context.Api.ToggleReactionAsync(messageId, emoji);
            if (toggle.Action is null)
            {
                // Неисчислимо — не false: перезагрузка вместо равнодушного
                // переключения с неверным числом.
                _ = ReloadAsync();
                return;
            }
            // The shared null character lets `ApplyOwn` keep the existing glyph or store none for
            // a new entry.
            ApplyOwn(messageId, emoji, reacted: toggle.Action == "add", null);
        }
        catch (ApiException error) when (error.Code is "ERR_PLAN_LIMIT_REACHED" or "ERR_FEATURE_NOT_AVAILABLE")
        {
            // Locking makes `CanReactInConversation` false for this conversation from now on.
            _context.Lock("reactions");
            _context.Observe(error);
            _context.Report(new PlanRestrictionException(L.ReactionsNotInPlan));
        }
        catch (ApiException error) when (error.Code == "ERR_NOT_FOUND")
        {
            _context.Report(error);
            // A missing message means local data is out of date, so the conversation is reloaded.
            _ = ReloadAsync();
        }
        catch (Exception error)
        {
            _context.Report(error);
        }
        finally
        {
            // Always clears the pending entry and refreshes, so the busy mark is removed even
            // after errors.
            _reactionsInFlight.Remove((messageId, emoji));
            ApplyReactionsTo(messageId);
        }
    }

    // Ответ на свое переключение содержит число, которое локальная базовая
    // линия еще не учла: верстаем счетчик от своей реакции.
    private void ApplyOwn(string messageId, string emoji, bool reacted, string? character)
    {
        // Shared by toggle responses and own-reactor events; the first to arrive changes the count
        // and the second finds `ReactedByMe` already matching. For example a count of 3 not
        // reacted, toggled on, becomes 4 and reacted, and the matching realtime event then changes
        // nothing.
        var list = ReactionsOf(messageId);
        var index = list.FindIndex(r => r.Emoji == emoji);
        var existing = index >= 0 ? list[index] : null;
        if ((existing?.ReactedByMe ?? false) == reacted)
        {
            return;
        }
        // Clamped at zero so a removal against a stale count cannot go negative.
        var count = Math.Max(0, (existing?.Count ?? 0) + (reacted ? 1 : -1));
        Replace(list, index, new MessageReaction(emoji, existing?.EmojiChar ?? character, count, reacted));
        ApplyReactionsTo(messageId);
    }

    private void ApplyOther(string messageId, string emoji, bool added, string? character)
    {
        var list = ReactionsOf(messageId);
        var index = list.FindIndex(r => r.Emoji == emoji);
        var existing = index >= 0 ? list[index] : null;
        // Removing a reaction that is not known locally is ignored rather than creating a zero
        // entry.
        if (existing is null && !added)
        {
            return;
        }
        var count = Math.Max(0, (existing?.Count ?? 0) + (added ? 1 : -1));
        // Keeps the user's own reacted flag, since another reactor does not change it.
        Replace(list, index, new MessageReaction(emoji, existing?.EmojiChar ?? character, count, existing?.ReactedByMe ?? false));
        ApplyReactionsTo(messageId);
    }

    /// <summary>
    /// Marks the change when a history load is running, then swaps in the new entry; a count of
    /// zero removes the emoji, and a changed entry moves to the end of the list.
    /// </summary>
    private void Replace(List<MessageReaction> list, int index, MessageReaction reaction)
    {
        if (_loadingHistory)
        {
            _reactionsChangedDuringLoad = true;
        }
        if (index >= 0)
        {
            list.RemoveAt(index);
        }
        if (reaction.Count > 0)
        {
            list.Add(reaction);
        }
    }



    // Разовый вызов по id элемента — линейный поиск среди загруженных
    // сообщений.
    private void ApplyReactionsTo(string messageId)
    {
        foreach (var item in Messages)
        {
            if (item.Id == messageId)
            {
                ApplyMessageState(item);
            }
        }
    }

    private void ApplyMessageState(MessageItemViewModel item)
    {
        // The toggle callback is attached once, on the first time this item is refreshed.
        item.ReactionToggle ??= ToggleReaction;
        _reactions.TryGetValue(item.Id, out var reactions);
        var busy = _reactionsInFlight
            .Where(r => r.MessageId == item.Id)
            .Select(r => r.Emoji)
            .ToList();
        // A message with no entry gets an empty list, and the busy list holds the emojis of this
        // message still pending.
        item.ApplyReactions(reactions ?? [], CanReactInConversation, busy);
        item.ApplyRead(_readByVisitor.Contains(item.Id));
    }

    private void NotifyReactionStates()
    {
        // Each item is refreshed as well, because items read `CanReactInConversation` through
        // `ApplyReactions`.
        OnPropertyChanged(nameof(CanReactInConversation));
        foreach (var item in Messages)
        {
            ApplyMessageState(item);
        }
    }


    private void AcceptHistory(MessageHistory history)
    {
        // The map is rebuilt from the history, so local adjustments made before the load are
        // dropped.
        _reactions.Clear();
        foreach (var (messageId, reactions) in history.Reactions)
        {
            // Copied into a fresh list so later local changes do not alter the history object.
            _reactions[messageId] = [.. reactions];
        }
        // Read marks are only added, never removed, so a message marked read by a realtime event
        // stays read.
        _readByVisitor.UnionWith(history.Items.Where(m => m.Seen).Select(m => m.Id));
    }

    /// <summary>A reaction that raced this history's own read is missing from it. Reload once more.</summary>
    private void ReloadIfReactionsRaced()
    {
        // Read and reset in one step so the flag applies to exactly one completed load.
        var raced = _reactionsChangedDuringLoad;
        _reactionsChangedDuringLoad = false;
        // At most one extra reload in a row: a raced load reloads and sets the flag, and the next
        // load resets the flag whether it raced again or not.
        if (raced && !_reloadedForReactions && !_context.IsPaused)
        {
            _reloadedForReactions = true;
            _ = ReloadAsync();
        }
        else
        {
            _reloadedForReactions = false;
        }
    }

    /// <summary>
    /// Creates and stores an empty list on first use so the apply methods can add to it directly.
    /// </summary>
    private List<MessageReaction> ReactionsOf(string messageId)
    {
        if (!_reactions.TryGetValue(messageId, out var list))
        {
            _reactions[messageId] = list = [];
        }
        return list;
    }
}
