// Stand-in for the message broker: an in-memory CAP transport, written from CAP's interfaces. Each
// message sent is handed to every consumer group that subscribed to its name.
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace InMemoryQueue
{
    public static class CapOptionsExtensions
    {
        public static CapOptions UseInMemoryQueue(this CapOptions options)
        {
            options.RegisterExtension(new InMemoryQueueOptionsExtension());
            return options;
        }
    }

    class InMemoryQueueOptionsExtension : ICapOptionsExtension
    {
        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton(new CapMessageQueueMakerService("InMemory"));
            services.AddSingleton<InMemoryBroker>();
            services.AddSingleton<ITransport>(p => p.GetRequiredService<InMemoryBroker>());
            services.AddSingleton<IConsumerClientFactory>(p => p.GetRequiredService<InMemoryBroker>());
        }
    }

    class InMemoryBroker : ITransport, IConsumerClientFactory
    {
        readonly ConcurrentDictionary<string, InMemoryConsumerClient> _groups = new();

        public BrokerAddress BrokerAddress => new("InMemory", "localhost");

        public Task<OperateResult> SendAsync(TransportMessage message)
        {
            foreach (InMemoryConsumerClient client in _groups.Values) client.Deliver(message);
            return Task.FromResult(OperateResult.Success);
        }

        public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent)
            => Task.FromResult<IConsumerClient>(_groups.GetOrAdd(groupName, group => new InMemoryConsumerClient(group, BrokerAddress)));
    }

    class InMemoryConsumerClient : IConsumerClient
    {
        readonly string _group;
        readonly Channel<TransportMessage> _queue = Channel.CreateUnbounded<TransportMessage>();
        HashSet<string> _topics = new();

        public InMemoryConsumerClient(string group, BrokerAddress address) { _group = group; BrokerAddress = address; }

        public BrokerAddress BrokerAddress { get; }
        public Func<TransportMessage, object, Task> OnMessageCallback { get; set; }
        public Action<LogMessageEventArgs> OnLogCallback { get; set; }

        public void Deliver(TransportMessage message)
        {
            if (!_topics.Contains(message.GetName())) return;
            var headers = new Dictionary<string, string>(message.Headers) { [Headers.Group] = _group };
            _queue.Writer.TryWrite(new TransportMessage(headers, message.Body));
        }

        public Task SubscribeAsync(IEnumerable<string> topics)
        {
            _topics = topics.ToHashSet();
            return Task.CompletedTask;
        }

        public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            await foreach (TransportMessage message in _queue.Reader.ReadAllAsync(cancellationToken)) await OnMessageCallback(message, null);
        }

        public Task CommitAsync(object sender) => Task.CompletedTask;

        public Task RejectAsync(object sender) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
