// Stand-in for the maker's opswat.mdss.eventbus.common package, which no registry serves:
// only the members that Mddso.Common.Logging calls. The bus itself is handed out by an
// IEventBusFactory, such as the in-memory one in InMemoryEventBus.cs.
using System.Threading;
using System.Threading.Tasks;

namespace opswat.mdss.eventbus.common;

public class QueueOptions
{
}

public class EventBusOptions
{
    public EventBusOptions(string queueName, string exchangeName, string exchangeType, string routingKey,
        QueueOptions queueOptions)
    {
        QueueName = queueName;
        ExchangeName = exchangeName;
        ExchangeType = exchangeType;
        RoutingKey = routingKey;
        QueueOptions = queueOptions;
    }

    public string QueueName { get; }
    public string ExchangeName { get; }
    public string ExchangeType { get; }
    public string RoutingKey { get; }
    public QueueOptions QueueOptions { get; }
}

public abstract class EventBusInternalMessage
{
    public string TenantId { get; set; }
}

public interface IEventBusTenantProvider
{
    string TenantId { get; }
}

public interface IEventBus
{
    Task Publish<TMessage>(TMessage message, EventBusOptions options, CancellationToken cancellationToken = default)
        where TMessage : EventBusInternalMessage;
}

public interface IEventBusFactory
{
    IEventBus CreateEventBus();
}

public abstract class EventBusServiceBase
{
    protected EventBusServiceBase(IEventBusFactory eventBusFactory)
    {
        EventBus = eventBusFactory.CreateEventBus();
    }

    protected IEventBus EventBus { get; }
}
