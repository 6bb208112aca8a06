/*
 * Wraps a component's serialized bytes, a cloned header, its type, a resend flag and an optional
 * callback for queuing. Equality and hashing use the header alone, CopyForQueue gives a copy with
 * its own header, and Update merges a newer version into an existing entry.
 */
using System;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.World.Structs
{
    public class EncapsulatedComponent
    {
        public ComponentHeader Header;

        /// <summary>
        /// Takes the component's own buffer when UseComponentBufferAsOutput is set, otherwise
        /// serializes it with GetBytes.
        /// </summary>
        public EncapsulatedComponent(Component componentRef)
            : this(componentRef,
                componentRef.UseComponentBufferAsOutput
                    ? componentRef.ComponentBuffer
                    : componentRef.GetBytes())
        {
        }

        public EncapsulatedComponent(Component componentRef, byte[] serializedBytes)
        {
            // ComponentType is read before the remap below, so for id 0x8000_0052 it keeps that
            // value while the header id becomes 82.
            ComponentType = (ComponentType) componentRef.Header.ComponentId;
            Header = componentRef.Header.Clone();
            if (Header.ComponentId == 0x8000_0052U)
                Header.ComponentId = 82U;
            Bytes = serializedBytes;
            Callback = null;
        }

        public EncapsulatedComponent(Component componentRef, Action callback = null) : this(componentRef)
        {
            Callback = callback;
        }

        public Action Callback { get; set; }
        public ComponentType ComponentType { get; set; }
        public bool IsResent { get; set; }
        public byte[] Bytes { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is EncapsulatedComponent comp))
            {
                return false;
            }

            return Header.Equals(comp.Header);
        }

        public override int GetHashCode()
        {
            return Header.GetHashCode();
        }

        public EncapsulatedComponent CopyForQueue()
        {
            // MemberwiseClone shares the Bytes array and callback with this instance; only the
            // header is cloned.
            var copy = (EncapsulatedComponent) MemberwiseClone();
            copy.Header = Header.Clone();
            return copy;
        }

        public void Update(EncapsulatedComponent encapsulatedComponent)
        {
            Header = encapsulatedComponent.Header;
            Bytes = encapsulatedComponent.Bytes;
            IsResent = encapsulatedComponent.IsResent;
            Header = encapsulatedComponent.Header;
            if (encapsulatedComponent.Callback != null)
            {
                // Callbacks are combined, not replaced, so invoking Callback runs every merged one
                // in order; ComponentType is not changed here.
                Callback += encapsulatedComponent.Callback;
            }
        }
    }
}
