// Stands in for the nopCommerce host: Nop.Services.Events (the event publisher hands each event to every registered
// IConsumer<T>).
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace Nop.Services.Events;

public partial interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

public partial interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

public partial class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
{
    public virtual async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>().ToList())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                // as the host does: one failing consumer does not stop the others; the error goes to the log
                try
                {
                    await serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
                catch
                {
                    // the log is not reachable either
                }
            }
        }
    }
}
