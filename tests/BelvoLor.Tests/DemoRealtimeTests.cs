/*
 * Drives RealtimeClient over the demo transports and checks the events it hands out. Each test
 * builds a DemoApiHandler and wraps it in a service provider with Demo.Over, then signs in.
 * ConnectAsync starts a RealtimeClient that appends every delivered batch to a shared
 * ConcurrentQueue, and UntilAsync polls that queue for a matching event. In the traffic tests the
 * server runs on a FakeTimeProvider while the client keeps the system clock, so advancing the fake
 * clock moves only the server's simulated schedule. Events are never dequeued, so each wait
 * searches everything received since connecting and can return an event that arrived before the
 * wait began.
 */
using System.Collections.Concurrent;
using BelvoLor.Client;
using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Realtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;

namespace BelvoLor.Tests;

/// <summary>The realtime client over the demo transports, and the demo server's simulated traffic.</summary>
public class DemoRealtimeTests
{
    [Fact]
    public async Task The_realtime_client_receives_message_new_after_a_send()
    {
        var server = new DemoApiHandler(TimeProvider.System);
        using var sp = Demo.Over(server);
        var api = await sp.SignInAsync();
        // With simulateTraffic off, only the test's own calls produce events, so the first agent
        // message in the queue can only come from the send below.
        var (realtime, events) = await ConnectAsync(sp, new DemoRealtimeTransportFactory(server, simulateTraffic: false));
        await using var _ = realtime;

        var sent = await api.SendMessageAsync(Demo.Handoff, "Sind Sie noch da?");

        // Matching on SenderType keeps visitor or bot messages from satisfying this wait.
        var received = await UntilAsync(events, e => e.ToMessage() is { SenderType: "agent" });
        Assert.Equal((sent!.Id, Demo.Handoff), (received.ToMessage()!.Id, received.ConversationId()));
    }

    [Fact]
    public async Task The_traffic_simulation_lets_a_visitor_type_write_and_arrive()
    {
        // Only the server gets the fake clock, so the simulated visitors act when the test
        // advances it.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var server = new DemoApiHandler(clock);
        // The client keeps real time, so its own timers are untouched by the Advance calls below.
        using var sp = Demo.Over(server, clientTime: TimeProvider.System);
        // Tom's conversation has waited longest, so its visitor writes, and Tom is told.
        await sp.SignInAsync("tom@demo.example");
        const string waiting = "c0a80001-0000-4000-8000-000000000008";
        // The waiting conversation is passed as the active one before Start, so the connection
        // begins with it open.
        var (realtime, events) = await ConnectAsync(sp, new DemoRealtimeTransportFactory(server), waiting);
        await using var _ = realtime;

        // The clock moves in one jump. The waits below then give the server real time to push
        // whatever simulated steps fell due in those 75 seconds.
        clock.Advance(TimeSpan.FromSeconds(75));

        // Each wait searches the whole queue on its own, so these four lines check that the events
        // arrived, not the order they arrived in.
        var typing = await UntilAsync(events, e => e.ToTyping() is not null);
        var written = await UntilAsync(events, e => e.ToMessage() is { SenderType: "visitor" });
        await UntilAsync(events, e => e.ToNotification() is { Kind: NotificationKinds.NewMessageInMyConversation });
        var arrived = await UntilAsync(events, e => e.ToVisitorPresence() is not null);
        Assert.Equal((waiting, waiting), (typing.ToTyping()!.ConversationId, written.ConversationId()));
        Assert.Equal(("v-1010", "online"), (arrived.ToVisitorPresence()!.VisitorId, arrived.ToVisitorPresence()!.Status));

        // A visitor the AI still answers asks again; the answer streams into its room, then stands as the bot's message.
        const string withAi = "c0a80001-0000-4000-8000-000000000002";
        realtime.SetActiveConversation(withAi);
        // This steps the server clock one second at a time, up to 60 steps, and stops as soon as
        // ai.stream.end is queued. The 20 ms real delay gives the server's timers and the
        // transport time to deliver each step.
        for (var i = 0; i < 60 && !events.Any(e => e.Event == "ai.stream.end"); i++)
        {
            clock.Advance(TimeSpan.FromSeconds(1));
            await Task.Delay(20);
        }

        var answer = await UntilAsync(events, e => e.ToMessage() is { SenderType: "bot" });
        Assert.Equal(withAi, (await UntilAsync(events, e => e.Event == "ai.stream.end")).ConversationId());
        // This needs a single delta whose content equals the whole bot message, so the answer must
        // not be split across several deltas.
        Assert.Contains(events, e => e.Event == "ai.stream.delta" && e.Data.GetProperty("content").GetString() == answer.ToMessage()!.Content);
    }

    [Fact]
    public async Task The_traffic_simulation_brings_a_handoff_and_a_colleagues_mention()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var server = new DemoApiHandler(clock);
        using var sp = Demo.Over(server, clientTime: TimeProvider.System);
        var api = await sp.SignInAsync();
        var (realtime, events) = await ConnectAsync(sp, new DemoRealtimeTransportFactory(server));
        await using var _ = realtime;

        // The fourth step: the visitor the AI answers asks for a person; the fifth: Tom mentions Julia.
        clock.Advance(TimeSpan.FromSeconds(125));

        var handoff = await UntilAsync(events, e => e.ToNotification() is { Kind: NotificationKinds.HandoffReceived });
        var mention = await UntilAsync(events, e => e.ToNotification() is { Kind: NotificationKinds.TeamMessageEvent, IsMention: true });
        const string asking = "c0a80001-0000-4000-8000-000000000002";
        // The handoff shows in two places: the notification names the conversation, and a fresh
        // API read reports its status as handoff.
        Assert.Equal((asking, "handoff"), (handoff.ToNotification()!.ConversationId, (await api.GetConversationAsync(asking)).Status));
        Assert.Equal("tc-general", mention.ToNotification()!.ChannelId);
    }

    /// <summary>Starts a realtime client with the conversation open and waits until it counts as connected.</summary>
    private static async Task<(RealtimeClient, ConcurrentQueue<RealtimeEvent>)> ConnectAsync(ServiceProvider sp,
        IRealtimeTransportFactory transports, string? conversationId = null)
    {
        // The client gets the provider's AuthSession and options, so it uses the token of the
        // session signed in just before.
        var realtime = new RealtimeClient(sp.GetRequiredService<AuthSession>(), transports,
            sp.GetRequiredService<BelvoLorClientOptions>(), TimeProvider.System, DemoData.TenantMuster);
        var events = new ConcurrentQueue<RealtimeEvent>();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside the
        // client's StateChanged callback.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Batches arrive on the client's threads while the test polls, so the queue must be a
        // concurrent one.
        realtime.EventsReceived += (_, batch) => batch.ToList().ForEach(events.Enqueue);
        realtime.StateChanged += (_, state) =>
        {
            if (state == RealtimeState.Connected)
            {
                // TrySetResult ignores later Connected states, for example after a reconnect,
                // instead of throwing.
                connected.TrySetResult();
            }
        };
        // This must run before Start so the first connection already carries the conversation;
        // null opens none.
        realtime.SetActiveConversation(conversationId);
        realtime.Start();
        // If the client never reaches Connected, this throws TimeoutException after 10 seconds.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return (realtime, events);
    }

    /// <summary>
    /// UntilAsync polls up to 100 times with 50 ms pauses, about five seconds in all, and returns
    /// the first match in arrival order.
    /// </summary>
    private static async Task<RealtimeEvent> UntilAsync(ConcurrentQueue<RealtimeEvent> events, Func<RealtimeEvent, bool> match)
    {
        for (var i = 0; i < 100; i++)
        {
            if (events.FirstOrDefault(match) is { } found)
            {
                return found;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException("The expected event did not arrive.");
    }
}
