using System.IO;
using Server76.Logic.Common;
using Server76.Logic.MultiNode;

namespace Server76.Logic.Services.ServiceClasses
{
    /// <summary>
    /// Owns this server node's multi-node registry, content store and session transfer broker.
    /// </summary>
    public sealed class NodeRegistryService : ServiceBase
    {
        public NodeRegistry Registry { get; private set; }

        /// <summary>
        /// The cross-node session transfer broker, backed by NodeOwnership.json in the server data path.
        /// </summary>
        public SessionTransferBroker Transfers { get; private set; }

        /// <summary>
        /// The node content store, kept under NodeContent in the server data path.
        /// </summary>
        public NodeContentStore Content { get; private set; }

        public override void Init()
        {
            Registry = new NodeRegistry();
            Content = new NodeContentStore(Path.Combine(Settings.Instance.ServerDataPath, "NodeContent"));
            var broker = Path.Combine(Settings.Instance.ServerDataPath, "NodeOwnership.json");
            // The broker receives only its ownership file path. Its first two arguments are passed
            // as null.
            Transfers = new SessionTransferBroker(null, null, broker);
        }

        public override void Dispose()
        {
            Registry = null;
            Transfers = null;
            Content = null;
            // References are dropped before base.Dispose runs.
            base.Dispose();
        }
    }
}
