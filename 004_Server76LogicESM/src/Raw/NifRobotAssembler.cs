#nullable disable
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Server76.Logic.ESM.Raw
{
    /// <summary>
    /// Builds one world transform per robot part by connecting its NIF <c>BSConnectPoint</c> graph,
    /// walked up to the skeleton.
    /// </summary>
    public sealed class NifRobotAssembler
    {
        /// <summary>
        /// Parsed rigs keyed by part id, case-insensitive; the skeleton is stored under SkeletonId.
        /// A part whose NIF fails to parse never gets an entry here.
        /// </summary>
        private readonly Dictionary<string, Rig> _rigs = new(System.StringComparer.OrdinalIgnoreCase);
        // Reverse index by prefix-stripped socket name: suffix -> every (owner part, exposed connect point).
        private readonly Dictionary<string, List<(string Owner, Cp Exp)>> _exposer = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Memoized world per part, filled by WorldOf. An entry is never recomputed, so a socket
        /// hint set after a part is resolved has no effect on it.
        /// </summary>
        private readonly Dictionary<string, Matrix4x4> _world = new(System.StringComparer.OrdinalIgnoreCase);
        // Socket index per consumer that is not stored in the NIF, used to prefer the exposer whose
        // socket index matches.
        private readonly Dictionary<string, int> _socketIndex = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>Debug catalog: the exposers registered for a suffix, with their raw connect-point floats.</summary>
        public string RawSocket(string suffix) => _exposer.TryGetValue(suffix, out var l)
            ? string.Concat(l.Select(t => t.Exp.Raw == null ? t.Owner + ":noraw " : $"{t.Owner}[bone={t.Exp.Bone} q({t.Exp.Raw[0]:0.###},{t.Exp.Raw[1]:0.###},{t.Exp.Raw[2]:0.###},{t.Exp.Raw[3]:0.###}) t({t.Exp.Raw[4]:0.#},{t.Exp.Raw[5]:0.#},{t.Exp.Raw[6]:0.#}) s{t.Exp.Raw[7]:0.##}] ")) : "(none)";

        /// <summary>
        /// Loads the skeleton and every part, then indexes all exposed sockets by their prefix-stripped name.
        /// </summary>
        public static NifRobotAssembler Build(byte[] skeletonNif, IReadOnlyList<(string Id, byte[] Data)> parts)
        {
            var asm = new NifRobotAssembler();
            // The skeleton is added first. Parts with null or empty data are skipped, and a
            // repeated id overwrites the earlier rig.
            if (skeletonNif is { Length: > 0 }) asm.AddRig(SkeletonId, skeletonNif);
            foreach (var (id, data) in parts) if (data is { Length: > 0 }) asm.AddRig(id, data);
            // Build the socket-name indexes ONCE.
            foreach (var (owner, r) in asm._rigs) foreach (var e in r.Exposed)
            {
                // Suffix strips "P-"/"C-", so an exposed "P-X" and a consumed "C-X" meet under the
                // key "X".
                var key = Suffix(e.Name);
                // One suffix can have several owners, listed in rig enumeration order. WorldOf
                // takes the first owner that is not the consumer itself, so this order decides
                // ties.
                if (!asm._exposer.TryGetValue(key, out var l)) asm._exposer[key] = l = new List<(string, Cp)>();
                l.Add((owner, e));
            }
            return asm;
        }

        /// <summary>The mount-socket hint MUST be set between <see cref="Build"/> and the first
        /// <see cref="TryGetPartWorld"/>, since WorldOf caches.</summary>
        public void SetPartSocketIndex(string id, int index)
        {
            // Negative indexes and null ids are ignored.
            if (id is not null && index >= 0) _socketIndex[id] = index;
        }

        public bool TryGetPartWorld(string id, out Matrix4x4 world)
        {
            // Each call starts with an empty recursion stack, and cached results are reused across
            // calls.
            world = WorldOf(id, new HashSet<string>(System.StringComparer.OrdinalIgnoreCase));
            // An unknown id still gets world = Identity but returns false.
            return _rigs.ContainsKey(id);
        }

        /// <summary>This part's consumed socket names (Children connect points), in block order.</summary>
        public IReadOnlyList<string> GetConsumed(string id) => _rigs.TryGetValue(id, out var r) ? r.Consumed : System.Array.Empty<string>();

        /// <summary>True when one of this part's consumed sockets is exposed by another part.</summary>
        public bool ConsumesPartSocket(string id)
        {
            if (!_rigs.TryGetValue(id, out var r)) return false;
            foreach (var c in r.Consumed) if (_exposer.TryGetValue(Suffix(c), out var owners)
                && owners.Any(t => !string.Equals(t.Owner, id, System.StringComparison.OrdinalIgnoreCase))) return true;
            return false;
        }

        /// <summary>The skeleton's exposed socket names, prefix-stripped and comma-separated.</summary>
        public string SkeletonSockets() => _rigs.TryGetValue(SkeletonId, out var r) && r != null
            ? string.Join(",", r.Exposed.Select(e => Suffix(e.Name))) : "";

        /// <summary>DEBUG: every exposed socket suffix across all parts.</summary>
        public string AllSockets() => string.Join(",", _exposer.Keys);

        /// <summary>The distinct BSConnect* block type names this part's NIF blocks carry.</summary>
        public string ConnectTypes(string id) => _rigs.TryGetValue(id, out var r) ? string.Join(",", r.ConnectBlockTypes.Distinct()) : "";

        /// <summary>True when the part exposes a socket with the same name as one of its own consumed sockets.</summary>
        public bool ExposesOwnConnector(string id)
        {
            if (!_rigs.TryGetValue(id, out var r)) return false;
            foreach (var c in r.Consumed) if (r.Exposed.Any(e => string.Equals(Suffix(e.Name), Suffix(c), System.StringComparison.OrdinalIgnoreCase))) return true;
            return false;
        }

        /// <summary>DEBUG: skeleton block/type summary for "no connector exposed" diagnosis.</summary>
        public string SkeletonBlocks() => _rigs.TryGetValue(SkeletonId, out var r) && r != null
            ? $"blocks={r.BlockCount} connectTypes=[{string.Join(",", r.ConnectBlockTypes.Distinct())}]" : "no-skel-rig";

        /// <summary>DEBUG: up to 24 skeleton bone names that match common body-part hints.</summary>
        public string SkeletonRootBones()
        {
            if (!_rigs.TryGetValue(SkeletonId, out var r) || r?.Skeleton is null) return "";
            var hints = new[] { "bot", "core", "leg", "root", "com", "pelvis", "spine", "torso", "hand", "arm", "head" };
            return string.Join(",", r.Skeleton.BoneNames.Where(b => hints.Any(h => b.IndexOf(h, System.StringComparison.OrdinalIgnoreCase) >= 0)).Take(24));
        }

        /// <summary>DEBUG: rig count and total exposed connectors.</summary>
        public string DebugSummary()
        {
            var exposed = _rigs.Values.Sum(r => r.Exposed.Count);
            return $"rigs={_rigs.Count} exposedCP={exposed}";
        }

        // --- assembly -------------------------------------------------------------

        // A part is placed at the first consumed socket that resolves: another part's exposure of that
        // socket (on the exposer's bone, or on the exposer's own world), else a skeleton bone matched by name.
        private Matrix4x4 WorldOf(string id, HashSet<string> stack)
        {
            if (string.Equals(id, SkeletonId, System.StringComparison.Ordinal)) return Matrix4x4.Identity;
            if (_world.TryGetValue(id, out var cached)) return cached;
            // An unknown part, or a part already on the current resolution path (a cycle), yields
            // identity without being cached. The outer caller's cached result is then built on
            // that identity.
            if (!_rigs.TryGetValue(id, out var rig) || !stack.Add(id)) return Matrix4x4.Identity;
            var result = Matrix4x4.Identity;
            foreach (var c in rig.Consumed)
            {
                (string Owner, Cp Exp)? host = null;
                string key = Suffix(c);
                // Hint example: key "Arm|0" with index 2 becomes "Arm|2", and key "Arm" also
                // becomes "Arm|2". The hinted key is used only if some part exposes it.
                if (_socketIndex.TryGetValue(id, out var idx))
                {
                    int bar = key.LastIndexOf('|');
                    string hinted = (bar > 0 ? key.Substring(0, bar) : key) + "|" + idx.ToString();
                    if (_exposer.ContainsKey(hinted)) key = hinted;
                }
                if (_exposer.TryGetValue(key, out var owners))
                {
                    // A part never hosts itself, even when it exposes the same socket it consumes.
                    foreach (var t in owners)
                        if (!string.Equals(t.Owner, id, System.StringComparison.OrdinalIgnoreCase)) { host = t; break; }
                }
                Matrix4x4 world;
                if (host is { } h)
                {
                    // Prefer the exposer's named bone in its own skeleton. Otherwise stack the
                    // connect point on the exposer's assembled world, recursing. Row-vector order
                    // applies Local first.
                    world = _rigs.TryGetValue(h.Owner, out var hostRig) && hostRig.Skeleton != null && hostRig.Skeleton.TryGetBoneWorld(h.Exp.Bone, out var boneWorld)
                        ? h.Exp.Local * boneWorld
                        : h.Exp.Local * WorldOf(h.Owner, stack);
                }
                else if (!TryMatchSkeletonBone(key, out world)) continue;
                // Premultiplies the inverse of this part's own same-named exposed point, so that
                // point, rather than the part origin, lands on the host socket. A non-invertible
                // point is skipped.
                if (Convention.AlignChildConnector)
                {
                    var own = rig.Exposed.FirstOrDefault(p => string.Equals(Suffix(p.Name), Suffix(c), System.StringComparison.OrdinalIgnoreCase));
                    if (own != null && Matrix4x4.Invert(own.Local, out var inv)) world = inv * world;
                }
                // The first consumed socket that resolves wins. If none resolves, identity is
                // cached.
                result = world;
                break;
            }
            // Popped so another branch of the same walk may reach this part again.
            stack.Remove(id);
            _world[id] = result;
            return result;
        }

        // Maps a socket name to likely skeleton bone names by body-part and side keywords.
        private bool TryMatchSkeletonBone(string suffix, out Matrix4x4 world)
        {
            world = Matrix4x4.Identity;
            if (!_rigs.TryGetValue(SkeletonId, out var r) || r?.Skeleton is null || string.IsNullOrEmpty(suffix)) return false;
            string s = suffix.ToLowerInvariant();
            // Side becomes a "L"/"R" bone-name prefix, or empty, e.g. "LLeg_Thigh" or "Leg_Thigh".
            string side = s.Contains("left") ? "L" : s.Contains("right") ? "R" : "";
            bool lower = s.Contains("low") || s.Contains("calf") || s.Contains("fore");
            bool upper = s.Contains("up") || s.Contains("thigh") || s.Contains("upper");
            var candidates = new List<string>();
            // Only the first matching body-part group is used; its candidates are tried in list
            // order.
            if (s.Contains("core") || s.Contains("torso") || s.Contains("spine") || s.Contains("body"))
                candidates.AddRange(new[] { "COM", "SPINE1", "Root" });
            else if (s.Contains("leg") || s.Contains("foot"))
            {
                if (s.Contains("foot")) candidates.Add(side + "Leg_Foot");
                if (lower) candidates.Add(side + "Leg_Calf");
                if (upper) candidates.Add(side + "Leg_Thigh");
                // Generic fallbacks follow the specific bones, so "Leg_Thigh" may be listed twice.
                candidates.AddRange(new[] { side + "Leg_Thigh", "Pelvis", "COM" });
            }
            else if (s.Contains("hand") || s.Contains("finger"))
                candidates.Add(side + "Arm_Hand");
            else if (s.Contains("arm") || s.Contains("collar"))
                candidates.AddRange(new[] { lower ? side + "Arm_ForeArm1" : side + "Arm_UpperArm", side + "Arm_Collarbone" });
            else if (s.Contains("head") || s.Contains("neck"))
                candidates.AddRange(new[] { "HEAD", "Head", "Neck", "SPINE2" });
            // The first candidate present in the skeleton wins. On false, world may hold the
            // all-zero default from the failed lookup, so callers must not use it.
            foreach (var bone in candidates)
                if (!string.IsNullOrEmpty(bone) && r.Skeleton.TryGetBoneWorld(bone, out world)) return true;
            return false;
        }

        /// <summary>Transform conventions applied when reading exposed connect points and placing parts.</summary>
        public struct ConventionOptions
        {
            public bool QuaternionXyzw;    // first four floats are x,y,z,w (else w,x,y,z)
            public bool ApplyBoneWorld;    // conjugate the connector rotation
            public bool OwnerOuter;        // transpose the connector rotation matrix
            public bool AlignChildConnector; // undo the part's own matching exposed connect point
        }

        /// <summary>
        /// Read by ReadParents at parse time. Changing it after Build leaves already-loaded Local
        /// matrices unchanged, except AlignChildConnector, which WorldOf reads on every resolve.
        /// </summary>
        public static ConventionOptions Convention = new()
        {
            QuaternionXyzw = false,
            ApplyBoneWorld = false,
            OwnerOuter = false,
            AlignChildConnector = true
        };

        private sealed class Cp
        {
            public string Bone, Name;
            public Matrix4x4 Local;
            /// <summary>The 8 raw floats as written in the NIF (rot[4], posXYZ, scale), kept beside the
            /// derived matrix for debugging.</summary>
            public float[] Raw;
        }

        private sealed class Rig
        {
            public NifSkeleton Skeleton;
            public int BlockCount;
            public readonly List<Cp> Exposed = new();
            public readonly List<string> Consumed = new();   // consumed socket names in block order
            public readonly List<string> ConnectBlockTypes = new(); // all BSConnectPoint* block type names
        }

        /// <summary>
        /// Rig id of the skeleton; WorldOf treats it as the root frame.
        /// </summary>
        public const string SkeletonId = "\0SKEL";

        private void AddRig(string id, byte[] data)
        {
            NifFile nif;
            // An unparseable part is dropped entirely; TryGetPartWorld then reports false for it.
            try { nif = NifFile.Parse(data); } catch { return; }
            // A skeleton that fails to load leaves Skeleton null; connect points are still read.
            var rig = new Rig { Skeleton = SafeSkeleton(data) };
            rig.BlockCount = nif.Blocks.Count;
            foreach (var b in nif.Blocks)
            {
                if (b.Type is not null && b.Type.IndexOf("Connect", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    rig.ConnectBlockTypes.Add(b.Type);
                if (b.Type == "BSConnectPoint::Parents") ReadParents(data, b, rig);
                else if (b.Type == "BSConnectPoint::Children") ReadChildren(data, b, rig);
            }
            _rigs[id] = rig;
        }

        private static NifSkeleton SafeSkeleton(byte[] d) { try { return NifSkeleton.Load(d); } catch { return null; } }

        // --- helpers --------------------------------------------------------------

        private static void ReadParents(byte[] d, NifBlockInfo b, Rig rig)
        {
            try
            {
                // Layout: user version, count, then per point two sized strings (bone, name) and a
                // 32-byte tail of 4 rotation floats, 3 translation floats and 1 scale.
                int o = b.Offset, end = b.Offset + (int)b.Size;
                o += 4;                                       // user version
                uint n = System.BitConverter.ToUInt32(d, o); o += 4;
                for (int i = 0; i < n && o < end; i++)
                {
                    string bone = ReadSizedString(d, ref o, end);
                    string name = ReadSizedString(d, ref o, end);
                    // Stop when the fixed tail would run past the block; points read so far are
                    // kept.
                    if (o + 32 > end) break;
                    float x = System.BitConverter.ToSingle(d, o), y = System.BitConverter.ToSingle(d, o + 4),
                          z = System.BitConverter.ToSingle(d, o + 8), wq = System.BitConverter.ToSingle(d, o + 12);
                    o += 16;                                  // the 4 quaternion floats
                    float tx = System.BitConverter.ToSingle(d, o), ty = System.BitConverter.ToSingle(d, o + 4),
                          tz = System.BitConverter.ToSingle(d, o + 8);
                    o += 12;
                    float boost = System.BitConverter.ToSingle(d, o); o += 4;
                    // By default the first float is w: stored (w,x,y,z) maps to
                    // Quaternion(x,y,z,w).
                    var q = Convention.QuaternionXyzw ? new Quaternion(x, y, z, wq) : new Quaternion(y, z, wq, x);
                    if (Convention.ApplyBoneWorld) q = Quaternion.Conjugate(q);
                    var R3 = Matrix4x4.CreateFromQuaternion(q);
                    if (Convention.OwnerOuter) R3 = Matrix4x4.Transpose(R3);
                    // A scale of 0 or less is treated as 1. The row-vector product scales, then
                    // rotates, then translates.
                    var local = Matrix4x4.CreateScale(boost <= 0f ? 1f : boost) * R3
                                * Matrix4x4.CreateTranslation(tx, ty, tz);
                    rig.Exposed.Add(new Cp { Bone = bone, Name = name, Local = local, Raw = new[] { x, y, z, wq, tx, ty, tz, boost } });
                }
            }
            catch { }
        }

        private static void ReadChildren(byte[] d, NifBlockInfo b, Rig rig)
        {
            try
            {
                int o = b.Offset, end = b.Offset + (int)b.Size;
                o += 4;                                        // user version
                // One flag byte precedes the count.
                o++;                                           // flag
                uint n = System.BitConverter.ToUInt32(d, o); o += 4;
                // o < end stops the loop once ReadSizedString has jumped the cursor to the block
                // end.
                for (int i = 0; i < n && o < end; i++)
                    rig.Consumed.Add(ReadSizedString(d, ref o, end));
            }
            catch { }
        }

        // ASCII text with a uint32 length prefix.
        private static string ReadSizedString(byte[] d, ref int o, int end)
        {
            uint n = System.BitConverter.ToUInt32(d, o); o += 4;
            // A length over 1024 or past the block end moves the cursor to end, which stops the
            // callers' loops, and returns "".
            if (n > 1024 || o + n > end) { o = end; return ""; }
            var s = System.Text.Encoding.ASCII.GetString(d, o, (int)n); o += (int)n; return s;
        }

        /// <summary>
        /// Only strips when something follows the prefix: "P-" alone stays as is.
        /// </summary>
        private static string Suffix(string s) => s != null && s.Length > 2 && (s.StartsWith("P-", System.StringComparison.Ordinal) || s.StartsWith("C-", System.StringComparison.Ordinal)) ? s[2..] : s;
    }
}
