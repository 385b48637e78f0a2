// Stand-in for the message broker behind the event bus, which can't be had here: an in-memory bus
// that keeps each published message as JSON in the queue that its options name.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using opswat.mdss.eventbus.common;

namespace Stubs;

public sealed class InMemoryEventBus : IEventBus, IEventBusFactory
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly ConcurrentDictionary<string, ConcurrentQueue<string>> _queues = new();

    public IEventBus CreateEventBus() => this;

    public Task Publish<TMessage>(TMessage message, EventBusOptions options, CancellationToken cancellationToken = default)
        where TMessage : EventBusInternalMessage
    {
        cancellationToken.ThrowIfCancellationRequested();
        var json = JsonSerializer.Serialize(message, message.GetType(), SerializerOptions);
        _queues.GetOrAdd(options.QueueName, _ => new ConcurrentQueue<string>()).Enqueue(json);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes and returns the queue's messages, oldest first.
    /// </summary>
    public IReadOnlyList<string> Take(string queueName)
    {
        var messages = new List<string>();
        if (_queues.TryGetValue(queueName, out var queue))
        {
            while (queue.TryDequeue(out var message))
            {
                messages.Add(message);
            }
        }

        return messages;
    }
}
