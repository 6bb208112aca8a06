/*
 * Turns component wire ids into component classes and back, and splits raw snapshot data into
 * typed components. InitComponents must run first: it scans this assembly for concrete Component
 * subclasses that carry a ComponentTypeId attribute and fills the lookups. Until then, every
 * lookup finds nothing and parsed data becomes UnknownComponent. ParseComponent cuts a byte array
 * into header and payload pairs, expanding zero-run-length data when needed. GetComponent or
 * ParseComponentBuffer then builds each component from a BitStream over its payload and flags
 * readers that stopped short or overran.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Data.Snapshots.Utilities;

namespace Server76.Logic.Data.Snapshots
{
    public static class ComponentTransformer
    {
        //Lookup classes for bytes to object and back again
        public static readonly Dictionary<ComponentType, int> ComponentCount = new ();
        /// <summary>
        /// Maps a registered attribute instance back to the class that carries it; InitComponents
        /// also uses its count to tell whether registration has already run.
        /// </summary>
        private static readonly Dictionary<ComponentTypeId, Type> ComponentTypeIdToType = new ();
        private static readonly Dictionary<Type, ComponentTypeId> ComponentTypeToTypeId = new ();
        /// <summary>
        /// Maps each wire id to its attribute; several ids (base, additional, and every id in a
        /// range) can point at the same attribute.
        /// </summary>
        private static readonly Dictionary<uint, ComponentTypeId> ComponentTypeToId = new ();

        /// <summary>
        /// Raised by ParseComponentBuffer when building a component throws, with the header,
        /// payload and exception.
        /// </summary>
        public static Action<ComponentHeader, byte[]?, Exception>? OnPacketFailure;
        
        /// <summary>
        /// Returns null when the id is not registered.
        /// </summary>
        public static Type? GetType(uint componentId)
        {
            return FindComponent(componentId);
        }
        
        public static Component? GetComponent(uint componentId, uint entityId, uint resourceId)
        {
            var component = FindComponent(componentId);
            // Builds the instance through the constructor that takes an action, entity id and
            // resource id, rather than the header-and-reader constructor used when parsing.
            var outComponent = TypeHelpers.GetInstance<Component>(component, new object[] { ComponentActions.UpdateFromDefault, entityId, resourceId })!;
            // The header keeps the requested id, so an additional or range id stays as given.
            outComponent.Header.SetValues(ComponentActions.UpdateFromDefault, entityId, componentId, resourceId, outComponent);
            return outComponent;
        }

        public static Component? GetComponent<T>(uint entityId, uint resourceId)
        {
            // Takes the first wire id whose attribute has the same Value as T's attribute; if
            // nothing matches, the default pair gives id 0.
            var id = ComponentTypeToId
                .FirstOrDefault(x => x.Value.Value == (uint)typeof(T).GetCustomAttribute<ComponentTypeId>()?.Value).Key;
            var component = FindComponent(id);
            var outComponent = TypeHelpers.GetInstance<Component>(component, new object[] { ComponentActions.UpdateFromDefault, entityId, resourceId })!;
            outComponent.Header.SetValues(ComponentActions.UpdateFromDefault, entityId, id, resourceId, outComponent);
            return outComponent;
        }

        /// <summary>
        /// Delete actions never reach the type lookup; they always yield a NullComponent over the
        /// reader.
        /// </summary>
        public static Component? GetComponent(ComponentHeader componentHeader, BitStream reader, bool inDevTools)
        {
            //Check the type and return the correct something or other
            if (componentHeader.Action == ComponentActions.DeleteEntity)
                return new NullComponent(componentHeader, reader);

            var component = FindComponent(componentHeader.ComponentId);
            
            if (component != null)
            {
                var outComponent = TypeHelpers.GetInstance<Component>(component, new object[] { componentHeader, reader })!;
                // The header's id is replaced by the class's base id, so a component read under an
                // additional or range id reports its base id, and the count lookup below relies on
                // that.
                outComponent.Header.SetValues(componentHeader.Action, componentHeader.EntityId, GetIDOfType(outComponent.GetType()), componentHeader.ResourceId, outComponent);
                
                // Position is divided by 8 before being compared with Length. With pos 10 and len
                // 20 the remainder is 10, which is more than 8, so the component is marked
                // incomplete.
                var pos = reader.Position / 8;
                var len = reader.Length;
                if (inDevTools)
                    outComponent.SetBitInfo(pos, len, len - pos);
                if (len - pos > 8)
                {
                    var componentBytes = reader.GetBytes();
                    Logging.Write(LogLevel.Warning, 
                        "Component {0} did not use up its buffer, used: {1} bits, length: {2} bits, remainder {3} bits - used: {4} bytes, length {5} bytes, remainder {6} bytes, header: {7}, bytes: {8}", 
                        outComponent.GetType().Name, pos, len, len - pos, pos / 8, len / 8, (len - pos) / 8, outComponent.Header, 
                        componentBytes.ToHex(false));
                    outComponent.MarkIncomplete();
                }
                else if (reader.HasOverFlowed)
                {
                    var componentBytes = reader.GetBytes();
                    Logging.Write(LogLevel.Warning, "Component {0} read more than its buffer, read: {2} bits, length: {3} bits, remainder: {4}\r\nComp Info: {1}\r\nBytes:{5}",
                        outComponent.GetType().Name, outComponent.Header, reader.TotalRead, len, 
                        outComponent.BitRemainder, componentBytes.ToHex(false));
                    outComponent.SetBitInfo(reader.TotalRead, len, len - pos);
                    outComponent.MarkOvershot();
                }
                if (inDevTools)
                {
                    var typeFromId = (ComponentType)ComponentTypeToId[outComponent.Header.ComponentId].Value! ;
                    // Counts parsed components per ComponentType: the first sighting stores 1 and
                    // later ones increment it.
                    if (!ComponentCount.TryAdd(typeFromId, 1))
                        ComponentCount[typeFromId]++;
                }
                return outComponent;
            }

            Logging.Write(LogLevel.Debug, "Unknown component type id {0}, can't find class for it", componentHeader.ComponentId);
            // Unknown ids still return an object wrapping the header and reader, so callers get a
            // component instead of null.
            return new UnknownComponent(componentHeader, reader);
        }

        /// <summary>
        /// Returns 0 for a class that was not registered.
        /// </summary>
        public static uint GetIDOfType(Type type)
        {
            if (ComponentTypeToTypeId.ContainsKey(type))
                return ComponentTypeToTypeId[type].Value!;
        
            return 0;
        }
    
        public static bool InitComponents()
        {
            // Registration runs once; later calls return true without rescanning until Dispose
            // clears the tables.
            if (ComponentTypeIdToType.Count != 0)
                return true;
            
            var myType = typeof(ComponentTransformer);

            // Only the assembly containing ComponentTransformer is scanned, and only its first
            // ComponentTypeId attribute per class is used.
            var names = myType.Assembly.GetTypes().Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(Component))).ToList().Distinct().ToList();
            if (names.Count != 0)
            {
                foreach (var type in names)
                {
                    var messageTypeId = type.GetCustomAttributes<ComponentTypeId>().FirstOrDefault();
                    if (messageTypeId != null)
                    {
                        try
                        {
                            // Add throws ArgumentException when an equal attribute is already
                            // registered; the catch below logs it and skips the remaining mappings
                            // for that class.
                            ComponentTypeIdToType.Add(messageTypeId, type);
                            ComponentTypeToTypeId.TryAdd(type, messageTypeId);
                            // A clash on the base id is only logged; the earlier mapping wins.
                            if (!ComponentTypeToId.TryAdd(messageTypeId.Value, messageTypeId))
                                Logging.Write(LogLevel.Debug, "Component {0} already exists in the lookup", messageTypeId.Value);
                            if (messageTypeId.AdditionalComponentId > 0 && !ComponentTypeToId.ContainsKey(messageTypeId.AdditionalComponentId))
                                ComponentTypeToId.Add(messageTypeId.AdditionalComponentId, messageTypeId);
                            if (messageTypeId.RangeEnd > 0)
                            {
                                // Range ids run from Value+1 through RangeEnd inclusive, so Value
                                // 100 with RangeEnd 103 adds 101, 102 and 103. Ids already taken
                                // keep their first owner.
                                for (var i = messageTypeId.Value + 1; i <= messageTypeId.RangeEnd; i++)
                                {
                                    ComponentTypeToId.TryAdd(i, messageTypeId);
                                }
                            }
                        }
                        catch (ArgumentException ex)
                        {
                            Logging.Write(LogLevel.Debug, "Trying to add {0} for {1} but this key already exists on type {2} (exception = {3})", 
                                messageTypeId.Value, type.Name, ComponentTypeIdToType[messageTypeId].Name, ex);
                        }
                    }
                }
            }
            else
            {
                Logging.Write(LogLevel.Debug, "No component messages found in any of loaded assemblies! Are all DLL's present in the directory?!");
            }
            // Success means at least one wire id was mapped.
            return ComponentTypeToId.Count > 0;
        }
        
        public static List<uint> GetAllIDs()
        {
            // Includes additional and range ids, not just base ids.
            return ComponentTypeToId.Keys.ToList();
        }

        /// <summary>
        /// Returns null instead of throwing: failures are logged and reported through
        /// OnPacketFailure.
        /// </summary>
        public static Component? ParseComponentBuffer(ComponentHeader header, byte[] componentBuffer)
        {
            Component? result = null;
            var reader = new BitStream(componentBuffer);
            try
            {
                var component = GetComponent(header, reader, false)!;
                component.SetComponentBuffer(componentBuffer);
                // Restores the caller's header after construction, undoing the base-id
                // substitution GetComponent made, so the result keeps its wire id.
                component.Header = header;
                result = component;
            }
            catch (Exception ex)
            {
                Logging.Write(LogLevel.Debug, "! Error during creation of component\r\nException: {0}\r\nAction: {1}, EntityId: {2}, ResourceId: {3}, ComponentSize: {4}, ComponentId: {5}\r\nBuffer: {6}\r\n",
                    ex, header.Action, TypeHelpers.ToHex(header.EntityId), header.ResourceId.ToString(), header.ComponentSize, header.ComponentId,
                    componentBuffer.ToHex(false));
                OnPacketFailure?.Invoke(header, componentBuffer, ex);
            }
            return result;
        }

        /// <summary>
        /// Yields lazily, so the streams stay open until enumeration ends. It stops early when data
        /// runs out before componentDataCount items or a size is out of range.
        /// </summary>
        public static IEnumerable<(ComponentHeader header, byte[] data)> ParseComponent(byte[] data, int componentDataCount)
        {
            if (data == null || data.Length == 0)
                yield break;

            using var dataMs = new MemoryStream(data);
            using var dataReader = new BinaryReader(dataMs);
            
            for (var j = 0; j < componentDataCount; j++)
            {
                if (dataMs.Position >= dataMs.Length)
                {
                    Logging.Write(LogLevel.Debug, "Expected {0} components, only read {1} components", componentDataCount, j);
                    yield break;
                }

                var headerByte = dataReader.ReadByte();
                    
                // The first byte selects the header layout; ParseHeaderFromByte reads any further
                // header fields from the same reader.
                var header = ComponentHeader.ParseHeaderFromByte(headerByte, dataReader);
                var componentSize = (int)header.ComponentSize;
                // Casting a size above int.MaxValue gives a negative int, which is rejected here.
                // Only uncompressed payloads are checked against the bytes that remain.
                if (componentSize < 0 || (header.IsUncompressed && componentSize > dataMs.Length - dataMs.Position))
                {
                    Logging.Write(LogLevel.Debug, "Component size {0} is out of range, {1} bytes remaining, read {2} of {3} components",
                        header.ComponentSize, dataMs.Length - dataMs.Position, j, componentDataCount);
                    yield break;
                }
                var outBuffer = new byte[componentSize];
                
                if (!header.IsUncompressed)
                {
                    // The decompressor reads straight from the shared MemoryStream, so it
                    // continues where the header ended and the next header starts after it.
                    var reader = new ZeroRunLengthCompression(dataMs);
                    reader.ReadBytes(outBuffer);
                }
                else
                {
                    // The range check above guarantees enough bytes remain for this read.
                    dataReader.Read(outBuffer, 0, componentSize);
                }
                yield return (header, outBuffer);
            }
        }

        //Look up the component's name (typically for saving to disk for analysis)
        public static string GetName(uint componentId)
        {
            var type = FindComponent(componentId);
            // Gives the class name followed by the id in parentheses, or a fixed text for
            // unregistered ids.
            return type != null ? $"{type.Name} ({componentId})" : "Unknown Component";
        }

        public static void Dispose()
        {
            // Emptying ComponentTypeIdToType lets a later InitComponents call run registration
            // again.
            ComponentTypeIdToType.Clear();
            ComponentTypeToId.Clear();
        }

        private static Type? FindComponent(uint componentId)
        {
            // Resolves in two steps, wire id to attribute and then attribute to class; it returns
            // null if either step is missing.
            if (ComponentTypeToId.ContainsKey(componentId) && ComponentTypeIdToType.ContainsKey(ComponentTypeToId[componentId]))
                return ComponentTypeIdToType[ComponentTypeToId[componentId]];
            return null;
        }
        
        /// <summary>
        /// Unlike ParseComponentBuffer, exceptions propagate, the payload is not stored and the
        /// header keeps the base id.
        /// </summary>
        public static Component LoadComponent(byte[] bytes, ComponentHeader header, bool devTools = false)
        {
            var reader = new BitStream(bytes);
            return GetComponent(header, reader, devTools)!;
        }
        
        public static List<uint> GetComponentIdsFor(uint componentId)
        {
            if (ComponentTypeToId.ContainsKey(componentId))
            {
                var typeToLookFor = ComponentTypeToId[componentId];
                // Collects every wire id mapped to the same attribute, including the one asked
                // for, e.g. 100 through 103 for the range above, in dictionary order.
                return ComponentTypeToId.Where(item => item.Value == typeToLookFor).Select(item => item.Key).ToList()!;
            }

            // Unregistered ids give an empty list.
            return new List<uint>();
        }
    }
}
