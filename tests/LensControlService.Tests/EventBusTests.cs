/*
 * Tests the event bus built by UseEvents. Named subscriptions register blocking or non-blocking
 * handlers per event type and receive events while WaitForEventsAsync runs; cancelling its token
 * or disposing the subscription ends the wait. The tests cover both handler kinds, type filtering,
 * receiving one's own events, surviving a throwing handler, disposal, and
 * EventHandlingBackgroundService waiting for async handlers when it stops. Each await is bounded
 * by ten seconds, so a lost event fails the test instead of hanging it.
 */
using LensControlService.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LensControlService.Tests;

/// <summary>
/// Ping and Pong are records, so equality by Number lets received lists be compared.
/// </summary>
public record Ping(int Number) : IEvent;

public record Pong(int Number) : IEvent;

public class EventBusTests
{
    private static readonly TimeSpan timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A new provider per test gives each test its own bus, so subscriptions do not carry over
    /// between tests.
    /// </summary>
    private static IBus CreateBus() => new ServiceCollection().AddLogging().UseEvents().BuildServiceProvider().GetRequiredService<IBus>();

    [Fact]
    public async Task PublishedEventReachesBlockingAndNonBlockingHandlers()
    {
        var bus = CreateBus();
        var blocking = new TaskCompletionSource<Ping>();
        var nonBlocking = new TaskCompletionSource<Ping>();
        using var first = bus.Subscribe("first").RegisterBlocking<Ping>(blocking.SetResult);
        using var second = bus.Subscribe("second").RegisterNonBlocking<Ping>(async ping =>
        {
            await Task.Yield();
            nonBlocking.SetResult(ping);
        });
        using var publisher = bus.Subscribe("publisher");
        using var stop = new CancellationTokenSource();
        // Both subscriptions are listening before anything is published.
        var listening = Task.WhenAll(first.WaitForEventsAsync(stop.Token), second.WaitForEventsAsync(stop.Token));

        publisher.Publish(new Ping(1));

        Assert.Equal(1, (await blocking.Task.WaitAsync(timeout)).Number);
        Assert.Equal(1, (await nonBlocking.Task.WaitAsync(timeout)).Number);
        stop.Cancel();
        // Awaiting checks that cancellation really ends both waits.
        await listening.WaitAsync(timeout);
    }

    [Fact]
    public async Task SubscriptionGetsOnlyItsTypesItsOwnEventsAndOutlivesAFailingHandler()
    {
        var bus = CreateBus();
        var received = new List<IEvent>();
        var pongReceived = new TaskCompletionSource();
        using var subscription = bus.Subscribe("owner")
            .RegisterBlocking<Ping>(ping =>
            {
                received.Add(ping);
                throw new InvalidOperationException("handler failure");
            })
            .RegisterBlocking<Pong>(pong =>
            {
                received.Add(pong);
                pongReceived.SetResult();
            });
        using var other = bus.Subscribe("other");
        using var stop = new CancellationTokenSource();
        var listening = subscription.WaitForEventsAsync(stop.Token);

        subscription.Publish(new Ping(1));
        // No handler is registered for UnhandledEvent, so it must not reach the list.
        other.Publish(new UnhandledEvent());
        // The event is published with its static type as IEvent; the test expects the Pong handler
        // to run anyway.
        other.Publish<IEvent>(new Pong(2));

        await pongReceived.Task.WaitAsync(timeout);
        // Ping(1) is recorded although its handler threw, and Pong(2) was still handled
        // afterwards.
        Assert.Equal(new IEvent[] { new Ping(1), new Pong(2) }, received);
        stop.Cancel();
        await listening.WaitAsync(timeout);
    }

    [Fact]
    public async Task DisposedSubscriptionStopsWaitingAndReceivesNoMore()
    {
        var bus = CreateBus();
        var received = 0;
        var subscription = bus.Subscribe("owner").RegisterBlocking<Ping>(_ => received++);
        var listening = subscription.WaitForEventsAsync(CancellationToken.None);

        // Disposing before the publish must both end the wait and keep Ping(1) from the handler.
        subscription.Dispose();
        bus.Subscribe("publisher").Publish(new Ping(1));

        await listening.WaitAsync(timeout);
        Assert.Equal(0, received);
    }

    [Fact]
    public async Task BackgroundServiceHandlesEventsUntilStoppedAndDrainsItsAsyncHandlers()
    {
        var bus = CreateBus();
        using var service = new SlowHandlingService(bus);
        await service.StartAsync(CancellationToken.None);

        bus.Subscribe("publisher").Publish(new Ping(1));
        await service.Started.Task.WaitAsync(timeout);
        // StopAsync is called while the handler sits in its 500 ms delay; Finished being true
        // afterwards shows that the stop waited for it.
        await service.StopAsync(CancellationToken.None);

        Assert.True(service.ExecuteTask!.IsCompletedSuccessfully);
        Assert.True(service.Finished);
    }

    private record UnhandledEvent : IEvent;

    private class SlowHandlingService : EventHandlingBackgroundService
    {
        public TaskCompletionSource Started { get; } = new();
        public bool Finished { get; private set; }

        public SlowHandlingService(IBus bus) : base(NullLogger.Instance, nameof(SlowHandlingService), bus)
        {
            // subscription comes from the base class and is registered in the constructor, before
            // the service starts.
            subscription.RegisterNonBlocking<Ping>(async _ =>
            {
                Started.SetResult();
                await Task.Delay(500);
                Finished = true;
            });
        }
    }
}
