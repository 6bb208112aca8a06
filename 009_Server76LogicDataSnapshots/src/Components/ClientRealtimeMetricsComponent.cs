/*
 * Parses client metrics: a platform byte, a build byte, then ten fixed samples, each a run of
 * fields whose widths come from Exponents.GetBitSizeForMaxValue. Data only flows in here; GetBytes
 * returns an empty array, so nothing read is written back.
 */
using Server76.Common.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;
using System;
using System.Collections.Generic;

namespace Server76.Logic.Data.Snapshots.Components
{
    [ComponentTypeId(ComponentType.ClientRealtimeMetricsComponent)]
    public class ClientRealtimeMetricsComponent : Component
    {
        /// <summary>
        /// Private setters mean only the reading constructor assigns these values.
        /// </summary>
        public byte PlatformModel { get; private set; }
        public byte BuildConfig { get; private set; }
        public List<ClientMetric> ClientMetrics { get; set; }

        public ClientRealtimeMetricsComponent(ComponentHeader header, BitStream reader) : base(header)
        {
            PlatformModel = reader.ReadByte();
            BuildConfig = reader.ReadByte();

            ClientMetrics = [];
            // Always ten samples, with no count in the stream.
            for (int i = 0; i < 10; i++)
            {
                // Each field's width comes from its own maximum argument and the stream has no
                // tags, so reordering or resizing one field shifts every field after it.
                ClientMetric metric = new()
                {
                    Memory = (ushort)reader.ReadInt(24),
                    NetworkTPS = (ushort)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(1024.0f, 23)),
                    FrameDuration = (ushort)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(1024.0f, 23)),
                    ModelFlags = (ushort)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(256.0f, 23)),
                    LoadedRefrCollection = (ushort)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(256.0f, 23)),
                    ProcessListJobs = (ushort)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(1024.0f, 23)),
                    Script1 = (ushort)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(4096f, 23)),
                    Script2 = (ushort)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(4096.0f, 23)),
                    Sequence = (ushort)reader.ReadUInt(Exponents.GetBitSizeForMaxValue(65535.0f, 23))

                };
                ClientMetrics.Add(metric);
            }
        }

        /// <summary>
        /// Sets nothing, so the header and all properties keep their defaults.
        /// </summary>
        public ClientRealtimeMetricsComponent(ComponentActions action, uint entity, uint resource)
        {
            
        }

        public override byte[] GetBytes()
        {
            // The payload is empty whatever was read.
            return Array.Empty<byte>();
        }

        /// <summary>
        /// A plain holder for one sample; ToString hands formatting to ObjectToString.
        /// </summary>
        public class ClientMetric
        {
            public int Memory { get; set; }
            public ushort NetworkTPS { get; set; }
            public ushort FrameDuration { get; set; }
            public ushort ModelFlags { get; set; }
            public ushort LoadedRefrCollection { get; set; }
            public ushort ProcessListJobs { get; set; }
            public ushort Script1 { get; set; }
            public ushort Script2 { get; set; }
            public ushort Sequence { get; set; }

            public override string ToString()
            {
                return ObjectToString.ToString(this);
            }
        }
    }
}
