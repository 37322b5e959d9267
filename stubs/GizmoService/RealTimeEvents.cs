// Stand-in for the host's real-time event hub (Gizmo.Server.Services): it fans each published
// event out to every reader and lists the client PCs that are connected.
using System.Collections.Concurrent;
using System.Threading.Channels;
using Gizmo.Web.Api.Messaging;

namespace Gizmo
{
    /// <summary>The client PCs that count as connected; the example host fills it from its seed.</summary>
    public sealed class HostConnections
    {
        private readonly ConcurrentDictionary<int, bool> _hosts = new();

        public bool IsConnected(int hostId) => _hosts.TryGetValue(hostId, out var connected) && connected;

        public void Set(int hostId, bool connected) => _hosts[hostId] = connected;

        public IReadOnlyList<int> Known => _hosts.Keys.Order().ToArray();
    }
}

namespace Gizmo.Server.Services
{
    /// <summary>The hub of client PCs; a type argument only.</summary>
    public sealed class HostComputersHub { }

    public sealed class HubClient
    {
        public int HostId { get; init; }
        public bool IsConnected { get; init; }
    }

    public interface IRealTimeEventsService
    {
        IEnumerable<HubClient> Clients<THub>();

        ChannelReader<IAPIEventMessage> GetOrCreateReader(string readerId, BoundedChannelFullMode mode);

        bool TryRemoveReader(string readerId);
    }

    public sealed class RealTimeEventsService(HostConnections connections) : IRealTimeEventsService
    {
        private readonly ConcurrentDictionary<string, Channel<IAPIEventMessage>> _readers = new();

        public IEnumerable<HubClient> Clients<THub>()
            => typeof(THub) == typeof(HostComputersHub)
                ? connections.Known.Select(id => new HubClient { HostId = id, IsConnected = connections.IsConnected(id) }).ToArray()
                : [];

        public ChannelReader<IAPIEventMessage> GetOrCreateReader(string readerId, BoundedChannelFullMode mode)
            => _readers.GetOrAdd(readerId, _ => Channel.CreateBounded<IAPIEventMessage>(
                new BoundedChannelOptions(1024) { FullMode = mode, SingleReader = true })).Reader;

        public bool TryRemoveReader(string readerId)
        {
            if (!_readers.TryRemove(readerId, out var channel)) return false;
            channel.Writer.TryComplete();
            return true;
        }

        /// <summary>Delivers one event to every reader.</summary>
        public void Publish(IAPIEventMessage message)
        {
            foreach (var channel in _readers.Values) channel.Writer.TryWrite(message);
        }
    }
}
