/*
 * Runs one in-memory cell edit session and one quest edit. The session state lives in _edit,
 * _movable, _placements, _placedBySynthetic and _quest, and each method reads or writes it under
 * _editSync. BeginCellEdit or NewCell has to run first: each resets the session, and every other
 * cell method except ClearPlacements returns an error until _edit is set. Existing refs are copied
 * into _movable, changed in place and flagged Moved, while new objects queue in _placements.
 * SavePlugin turns both into a PluginWriter build, writes the bytes into the data directory and
 * round-trip checks them. The quest methods fill _quest from scratch or by parsing an existing
 * QUST record's fields.
 */
using System.Text;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Raw;
using static Server76.Logic.ESM.Raw.PluginWriter;

namespace Server76.Launcher.Bridge;

public partial class CreationKitApi : IBridgeApi
{
    public object BeginCellEdit(int cellNodeId)
    {
        var esm = Esm();
        // The tag has to match "CELL" exactly, using an ordinal comparison. Any other node returns
        // an error before the lock is taken, so a failed lookup leaves the current session
        // untouched.
        if (!esm.TryGetRecordNode(cellNodeId, out var cell) || !string.Equals(cell.Tag, "CELL", StringComparison.Ordinal))
            return new { Error = "Select a CELL record to edit." };
        lock (_editSync)
        {
            var body = cell.GetData();
            // A nonzero parent form id is what makes the rest of this method and SavePlugin treat
            // the cell as a worldspace cell with grid coordinates. A zero id skips that block, and
            // the cell is saved as interior.
            var worldId = cell.ParentObjectFormId;
            byte[]? worldData = null;
            int gridX = 0, gridY = 0;
            if (worldId != 0)
            {
                // XCLC must hold at least 8 bytes, read as two Int32 values at offsets 0 and 4.
                // For example, bytes that decode to 3 and -2 give GridX 3 and GridY -2. A shorter
                // or missing field leaves both at 0.
                var xclc = FindFieldData(body, "XCLC");
                if (xclc != null && xclc.Length >= 8)
                {
                    gridX = BitConverter.ToInt32(xclc, 0);
                    gridY = BitConverter.ToInt32(xclc, 4);
                }
                // Asks for a single row for the parent form id and reads the node id from its
                // dynamic Id member. The node must carry the WRLD tag before its data is read.
                var rows = esm.RowsForFormIds(new[] { worldId }, 1);
                if (rows.Count > 0 && esm.TryGetRecordNode((int)((dynamic)rows[0]).Id, out var worldNode) && worldNode.Tag == "WRLD")
                {
                    // A read failure is swallowed so that worldData stays null, which the next
                    // line turns into an interior save.
                    try { worldData = worldNode.GetData(); } catch { }
                }
                if (worldData == null) worldId = 0; // couldn't read parent worldspace; save as interior
            }
            // Replaces any earlier session outright. Label falls back to the eight-digit hex form
            // id when the editor id is empty, so form id 0x1F2A3 gives "0001F2A3".
            _edit = new CellEdit
            {
                FormId = cell.FormId,
                Data = body,
                Flags = cell.Flags,
                FormVersion = cell.FormVersion,
                Localized = cell.PluginLocalized,
                Label = string.IsNullOrEmpty(cell.EditorId) ? cell.FormId.ToString("X8") : cell.EditorId,
                WorldFormId = worldId,
                WorldData = worldData,
                GridX = gridX,
                GridY = gridY,
            };
            // All three collections are cleared so that refs and placements from a previously
            // edited cell cannot be written into this cell's plugin.
            _placements.Clear();
            _placedBySynthetic.Clear();
            _movable.Clear();
            return CellEditState();
        }
    }

    /// <summary>
    /// Unlike BeginCellEdit, this needs _config to be set up front.
    /// </summary>
    public object NewCell(string editorId)
    {
        if (string.IsNullOrWhiteSpace(editorId))
            return new { Error = "Enter an editor id for the new cell." };
        if (_config == null) return new { Error = "Open the Data dialog and set an active file first." };
        lock (_editSync)
        {
            // FormId is left unset and WorldFormId stays 0. SavePlugin therefore asks the writer
            // to create the cell, marks it interior, and reads the assigned id back from
            // writer.AssignedCellFormId.
            _edit = new CellEdit
            {
                NewCell = true,
                NewEditorId = editorId.Trim(),
                FormVersion = 184,
                Localized = false,
                Label = editorId.Trim() + " (new)",
            };
            _placements.Clear();
            _placedBySynthetic.Clear();
            _movable.Clear();
            return CellEditState();
        }
    }

    /// <summary>Load a block of existing refs from the target CELL into the movable pool.</summary>
    public object LoadCellRefs(int limit = 4000)
    {
        var esm = Esm();
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            if (_edit.NewCell) return new { Error = "A new cell has no existing refs yet." };
            // Reloading clears the pool first, so any unsaved Moved flags and patched bodies are
            // discarded.
            _movable.Clear();
            // The limit is clamped to 1..20000, so 0 becomes 1 and 50000 becomes 20000. A child
            // group type of 0 is replaced with 9, the value PlaceObject also uses.
            foreach (var (refId, sig, body, childGroup) in esm.CellRefs(_edit.FormId, Math.Clamp(limit, 1, 20000)))
            {
                var (pos, rot, scale) = ReadRefrTransform(body);
                _movable[refId] = new MovableRef
                {
                    FormId = refId,
                    Signature = sig,
                    Body = body,
                    ChildGroupType = childGroup == 0 ? 9u : childGroup,
                    Position = pos,
                    RotationRad = rot,
                    Scale = scale,
                };
            }
            return CellEditState();
        }
    }

    /// <summary>Set a loaded ref's position, rotation (degrees) and scale.</summary>
    public object MoveRef(string formId, float x, float y, float z, float rotX, float rotY, float rotZ, float scale)
    {
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            // formId arrives as a hex string and must name a ref already in _movable. Refs are
            // never loaded on demand here, unlike in DragMoveRef and LinkDoor.
            if (!TryHex(formId, out var id) || !_movable.TryGetValue(id, out var m))
                return new { Error = "Unknown ref. Load existing refs first." };
            m.Position = new System.Numerics.Vector3(x, y, z);
            // Rotation is set as an absolute value, converted from degrees to radians. For
            // example, 90 becomes about 1.5708.
            m.RotationRad = new System.Numerics.Vector3(rotX, rotY, rotZ) * (MathF.PI / 180f);
            // A zero or negative scale keeps the ref's current scale instead of rejecting the
            // call.
            m.Scale = scale <= 0 ? m.Scale : scale;
            // Moved is the only thing SavePlugin uses to decide which refs are written as
            // overrides.
            m.Moved = true;
            return CellEditState();
        }
    }

    /// <summary>
    /// Loads the whole cell, up to 20000 refs, but only when the pool is empty. A pool partly
    /// filled by LoadCellRefs with a small limit is not topped up, so a ref outside that block
    /// stays missing.
    /// </summary>
    private void EnsureMovableLoaded(EsmBrowserApi esm)
    {
        // A new cell has no refs to load, and without an active edit there is no cell to read
        // from.
        if (_movable.Count > 0 || _edit == null || _edit.NewCell) return;
        foreach (var (refId, sig, body, childGroup) in esm.CellRefs(_edit.FormId, 20000))
        {
            var (pos, rot, scale) = ReadRefrTransform(body);
            _movable[refId] = new MovableRef
            {
                FormId = refId,
                Signature = sig,
                Body = body,
                ChildGroupType = childGroup == 0 ? 9u : childGroup,
                Position = pos,
                RotationRad = rot,
                Scale = scale,
            };
        }
    }

    /// <summary>Link a loaded door ref's teleport destination to another door's formid.</summary>
    public object LinkDoor(uint sourceRefId, string destDoor, float x, float y, float z, float rotX, float rotY, float rotZ)
    {
        var esm = Esm();
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            if (!TryHex(destDoor, out var dest) || dest == 0)
                return new { Error = "Pick a destination door reference." };
            // The on-demand load only happens when the pool is empty, as EnsureMovableLoaded
            // explains, so a ref missing from a partial pool still fails below.
            if (!_movable.ContainsKey(sourceRefId)) EnsureMovableLoaded(esm);
            if (!_movable.TryGetValue(sourceRefId, out var m))
                return new { Error = $"Door ref {sourceRefId:X8} isn't in this cell." };
            // The destination rotation is converted from degrees to radians before it is packed,
            // matching MoveRef.
            var rotRad = new System.Numerics.Vector3(rotX, rotY, rotZ) * (MathF.PI / 180f);
            // XTEL is laid out as the destination id at offset 0, position floats at 4, 8 and 12,
            // and radian rotation floats at 16, 20 and 24. Bytes 28 to 35 stay zero.
            var xtel = new byte[36];
            BitConverter.GetBytes(dest).CopyTo(xtel, 0);
            BitConverter.GetBytes(x).CopyTo(xtel, 4);
            BitConverter.GetBytes(y).CopyTo(xtel, 8);
            BitConverter.GetBytes(z).CopyTo(xtel, 12);
            BitConverter.GetBytes(rotRad.X).CopyTo(xtel, 16);
            BitConverter.GetBytes(rotRad.Y).CopyTo(xtel, 20);
            BitConverter.GetBytes(rotRad.Z).CopyTo(xtel, 24);
            // Only the stored body is patched. SavePlugin later applies the current transform on
            // top through PatchRefrBody, so the XTEL change survives alongside any move.
            m.Body = PluginWriter.PatchRecordFields(m.Body, new Dictionary<string, byte[]>(StringComparer.Ordinal) { ["XTEL"] = xtel });
            m.Moved = true;
            return CellEditState();
        }
    }

    /// <summary>Batch scale every loaded ref and session placement.</summary>
    public object CellBatchScale(float scale)
    {
        var esm = Esm();
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            if (scale <= 0) return new { Error = "Scale must be greater than 0." };
            // Loads the full cell first so that the scale reaches every ref, not just the ones
            // already touched.
            EnsureMovableLoaded(esm);
            foreach (var m in _movable.Values)
            {
                m.Scale = scale;
                m.Moved = true;
            }
            // Placements carry no Moved flag. Every queued placement is always written, so setting
            // Scale is enough.
            foreach (var p in _placements) p.Scale = scale;
            return CellEditState();
        }
    }

    /// <summary>Batch assign a display layer to all refs (XLYR). Pick from project layers.</summary>
    public object CellBatchLayer(string layerFormId)
    {
        var esm = Esm();
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            if (!TryHex(layerFormId, out var layer) || layer == 0)
                return new { Error = "Pick a layer (create one with New Layer)." };
            EnsureMovableLoaded(esm);
            // XLYR holds the layer form id as its raw four bytes.
            var xlyr = BitConverter.GetBytes(layer);
            foreach (var m in _movable.Values)
            {
                m.Body = PluginWriter.PatchRecordFields(m.Body, new Dictionary<string, byte[]>(StringComparer.Ordinal)
                {
                    ["XLYR"] = xlyr,
                });
                m.Moved = true;
            }
            // Session placements get the layer through their own property, not through a patched
            // body.
            foreach (var p in _placements) p.LayerFormId = layer;
            return CellEditState();
        }
    }

    /// <summary>
    /// Queue a placement: REFR for static/furniture bases, ACHR for NPC_/LVLN/LVLC. Rotation
    /// in degrees, position in world units, unit scale.
    /// </summary>
    public object PlaceObject(string baseFormId, float x, float y, float z, float rotX, float rotY, float rotZ, float scale, string? editorId = null)
    {
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            if (!TryHex(baseFormId, out var baseId) || baseId == 0)
                return new { Error = "Enter a base object FormID in hex (e.g. 0x00012345)." };
            // The top byte of the base form id is its master index, and it must be below the
            // master count. With no config the count is 1, so only index 0 passes. For example,
            // 0x01012345 is rejected with one master.
            var masterCount = _config?.Masters.Count ?? 1;
            if ((baseId >> 24) >= masterCount)
                return new { Error = $"Base FormID's master index {baseId >> 24} is beyond the loaded masters ({masterCount}). Add its master in the Data dialog." };
            // Here a non-positive scale falls back to 1 instead of keeping an earlier value.
            if (scale <= 0) scale = 1f;
            var baseRec = Esm().LookupForm(baseId);
            // An unknown base, where LookupForm gives null, also becomes REFR.
            bool actor = baseRec?.Signature is "NPC_" or "LVLN" or "LVLC";
            var placed = new PlacedRef
            {
                BaseFormId = baseId,
                Position = new System.Numerics.Vector3(x, y, z),
                RotationRadians = new System.Numerics.Vector3(rotX, rotY, rotZ) * (MathF.PI / 180f),
                Scale = scale,
                Signature = actor ? "ACHR" : "REFR",
                ChildGroupType = 9u, // Temporary
                EditorId = string.IsNullOrWhiteSpace(editorId) ? null : editorId.Trim(),
            };
            _placements.Add(placed);
            // Preview the placement live.
            var synthetic = PreviewApi.TryLiveAddObject(baseId, placed.Position, new System.Numerics.Vector3(rotX, rotY, rotZ), scale);
            // A synthetic id of 0 means no live preview was created. Such a placement is still
            // saved, but UpdatePlacementByRef cannot reach it. Note that the preview gets the
            // rotation in degrees, while the stored placement keeps it in radians.
            if (synthetic != 0) _placedBySynthetic[synthetic] = placed;
            return CellEditState();
        }
    }

    public object RemovePlacement(int index)
    {
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            // An out-of-range index is silently ignored, and the current state is returned anyway.
            if (index >= 0 && index < _placements.Count)
                _placements.RemoveAt(index);
            return CellEditState();
        }
    }

    /// <summary>
    /// Unlike the other edit methods, this does not require an active edit.
    /// </summary>
    public object ClearPlacements()
    {
        lock (_editSync)
        {
            _placements.Clear();
            _placedBySynthetic.Clear();
            return CellEditState();
        }
    }

    /// <summary>Move an existing ref to an absolute world position.</summary>
    public object DragMoveRef(uint refId, float x, float y, float z, float rotX = 0f, float rotY = 0f, float rotZ = 0f)
    {
        var esm = Esm();
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            if (_edit.NewCell) return new { Error = "A new cell has no existing refs to move." };
            if (!_movable.ContainsKey(refId)) EnsureMovableLoaded(esm);
            if (!_movable.TryGetValue(refId, out var m))
                return new { Error = $"Ref {refId:X8} isn't an editable object in this cell." };
            m.Position = new System.Numerics.Vector3(x, y, z);
            // These rotation arguments are added to the current radian rotation as deltas, with no
            // degree conversion. This differs from MoveRef, which sets an absolute rotation in
            // degrees. An all-zero triple leaves the rotation unchanged.
            if (rotX != 0 || rotY != 0 || rotZ != 0)
                m.RotationRad += new System.Numerics.Vector3(rotX, rotY, rotZ);
            m.Moved = true;
            return CellEditState();
        }
    }

    public object UpdatePlacementByRef(uint refId, float x, float y, float z, float rotX = 0f, float rotY = 0f, float rotZ = 0f)
    {
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            // The key is the synthetic id returned by the live preview in PlaceObject, not a form
            // id.
            if (!_placedBySynthetic.TryGetValue(refId, out var p))
                return new { Error = "Unknown placement (only session-placed objects can be dragged)." };
            p.Position = new System.Numerics.Vector3(x, y, z);
            if (rotX != 0 || rotY != 0 || rotZ != 0)
                p.RotationRadians += new System.Numerics.Vector3(rotX, rotY, rotZ);
            return CellEditState();
        }
    }

    /// <summary>Build + write the plugin next to the game data. No xEdit.</summary>
    public object SavePlugin(string fileName, bool asEsm = false)
    {
        lock (_editSync)
        {
            if (_edit == null) return new { Error = "Begin a cell edit first." };
            var movedCount = _movable.Values.Count(m => m.Moved);
            // A new cell can be saved with no refs at all. An existing cell needs at least one
            // placement or one moved ref.
            if (_placements.Count == 0 && movedCount == 0 && !_edit.NewCell)
                return new { Error = "Place an object, move an existing one, or create a new cell before saving." };
            var dataDir = Esm().DataDirectory;
            if (string.IsNullOrEmpty(dataDir) || !Directory.Exists(dataDir))
                return new { Error = "Data directory not found." };
            var cfg = _config;
            // The DataConfig built in this branch is local only and is never stored in _config, so
            // later calls that need _config still fail.
            if (cfg == null)
            {
                // No Data dialog visit this session → auto-configure: default to the base master and
                // write a brand-new companion plugin. SeventySix.esm is the hard floor.
                EsmPlugin? sv;
                try
                {
                    // A failure while scanning the directory is reported as an error instead of
                    // thrown. The base master is matched by name without regard to case.
                    sv = EsmLoadOrder.Discover(dataDir).FirstOrDefault(p =>
                        p.Name.Equals("SeventySix.esm", StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception err) { return new { Error = "Could not scan the data directory: " + err.Message }; }
                if (sv == null) return new { Error = "SeventySix.esm was not found. Open the Data dialog to configure masters." };
                cfg = new DataConfig { AsEsm = asEsm };
                cfg.Masters.Add((sv.Name, (ulong)sv.Size));
                cfg.ActiveFile = SanitizePluginName(fileName, asEsm);
            }
            float headerVersion = 68f;
            try
            {
                // The header version is copied from the first master's header. It falls back to 68
                // when the header is null, its version is not positive, or reading it throws.
                headerVersion = EsmReader.ReadHeaderOnly(Path.Combine(dataDir, cfg.Masters[0].Name))?.Version is > 0 and var v ? v : 68f;
            }
            catch { }
            var writer = new PluginWriter
            {
                Author = BuilderAuthor,
                Localized = _edit.Localized,
                IsMasterFlag = cfg.AsEsm,
                HeaderVersion = headerVersion,
                CellFormVersion = _edit.FormVersion == 0 ? (ushort)184 : _edit.FormVersion,
                FirstObjectId = NextObjectIdForActive(dataDir, cfg.ActiveFile),
            };
            if (_edit.NewCell)
            {
                writer.CreateNewCell = true;
                writer.NewCellEditorId = _edit.NewEditorId;
                writer.NewCellIsInterior = _edit.WorldFormId == 0;
            }
            else
            {
                writer.CellFormId = _edit.FormId;
                writer.CellFlags = _edit.Flags;
                writer.CellData = _edit.Data;
            }
            // Worldspace data and grid coordinates are passed on only when a parent worldspace was
            // read successfully in BeginCellEdit.
            if (_edit.WorldFormId != 0)
            {
                writer.WorldFormId = _edit.WorldFormId;
                writer.WorldData = _edit.WorldData;
                writer.CellGridX = _edit.GridX;
                writer.CellGridY = _edit.GridY;
            }
            // Masters: every loaded file except the plugin being written (avoid a self-master).
            foreach (var m in cfg.Masters)
                if (!m.Name.Equals(cfg.ActiveFile, StringComparison.OrdinalIgnoreCase))
                    writer.Masters.Add(m);
            // Every queued placement is written, whether or not it had a live preview.
            writer.Refs.AddRange(_placements);
            // Only refs flagged Moved become overrides. Each body is re-patched with the current
            // position, rotation and scale, on top of any XTEL or XLYR changes already made to it.
            foreach (var m in _movable.Values.Where(x => x.Moved))
            {
                writer.Overrides.Add(new OverrideRef
                {
                    FormId = m.FormId,
                    Signature = m.Signature,
                    Body = PatchRefrBody(m.Body, m.Position, m.RotationRad, m.Scale),
                    ChildGroupType = m.ChildGroupType,
                });
            }

            byte[] pluginBytes;
            // The bytes are built before the existence check, so a build error is reported even
            // when the target file would have been refused.
            try { pluginBytes = writer.Build(); }
            catch (Exception ex) { return new { Error = "Failed to build plugin: " + ex.Message }; }
            var path = Path.Combine(dataDir, cfg.ActiveFile);
            // An existing file that IsBuilderPlugin rejects is never overwritten.
            if (File.Exists(path) && !IsBuilderPlugin(path))
                return new { Error = $"'{cfg.ActiveFile}' exists and was not created by the Mod Builder. Pick another active file in the Data dialog." };
            try { WritePluginBytes(path, pluginBytes); }
            catch (Exception ex) { return new { Error = "Could not write plugin: " + ex.Message }; }

            // The round-trip result is only reported in the status. A failed check does not turn
            // the save into an error, and the session is not cleared afterward.
            var verify = VerifyRoundTrip(pluginBytes, writer.AssignedCellFormId);
            var masterList = cfg.Masters.Select(m => m.Name).ToList();
            return new
            {
                Ok = true,
                Path = path,
                Bytes = pluginBytes.Length,
                Placed = _placements.Count,
                Moved = movedCount,
                NewCellFormId = _edit.NewCell ? writer.AssignedCellFormId.ToString("X8") : null,
                Verify = verify,
                Masters = masterList,
                Status = $"Wrote {cfg.ActiveFile} ({pluginBytes.Length:N0} bytes). Round-trip: {verify}.",
            };
        }
    }

    public object NewQuest(string editorId, string? name = null)
    {
        if (string.IsNullOrWhiteSpace(editorId)) return new { Error = "Enter an editor id for the quest." };
        if (_config == null) return new { Error = "Open the Data dialog and set an active file first." };
        lock (_editSync)
        {
            // Replaces any quest already being edited. A null name becomes an empty string.
            _quest = new QuestEdit { EditorId = editorId.Trim(), Name = (name ?? "").Trim() };
            return QuestState();
        }
    }

    /// <summary>Set or update Quest Data fields (priority, type, flags, name).</summary>
    public object SetQuestData(int priority, int questType, int flags, string? name = null)
    {
        lock (_editSync)
        {
            if (_quest == null) return new { Error = "Start a new quest first." };
            // Out-of-range values are clamped instead of rejected: 300 becomes 255 and -5 becomes
            // 0. Flags keep only their low 16 bits, so 0x12345 becomes 0x2345.
            _quest.Priority = (byte)Math.Clamp(priority, 0, 255);
            _quest.QuestType = (byte)Math.Clamp(questType, 0, 255);
            _quest.Flags = (ushort)(flags & 0xFFFF);
            if (name != null) _quest.Name = name.Trim();
            return QuestState();
        }
    }

    /// <summary>Load an existing QUST's fields and its scenes into a quest edit.</summary>
    public object LoadQuest(int questNodeId)
    {
        var esm = Esm();
        if (!esm.TryGetRecordNode(questNodeId, out var quest) || !string.Equals(quest.Tag, "QUST", StringComparison.Ordinal))
            return new { Error = "Select a QUST record first." };
        if (_config == null) return new { Error = "Open the Data dialog and set an active file first." };
        byte[] body;
        // The record body is read outside the lock, and a read failure becomes an error result.
        try { body = quest.GetData(); }
        catch (Exception ex) { return new { Error = "Failed to read the quest: " + ex.Message }; }
        lock (_editSync)
        {
            var qe = new QuestEdit
            {
                EditorId = quest.EditorId ?? "Quest",
                Name = "",
                OriginalFormId = quest.FormId,
                SourceQuestNodeId = questNodeId,
            };
            // Fields are read in order. curStage and curObj track the latest INDX and QOBJ so that
            // the text fields that follow attach to them.
            QuestStage? curStage = null;
            int curObj = -1;
            foreach (var f in EsmReader.ReadFields(body))
            {
                switch (f.Tag)
                {
                    case "VMAD": qe.OriginalVmad = f.Data; break; // script data
                    case "FULL": qe.Name = ReadTextField(f.Data); break;
                    // DNAM needs at least 12 bytes. Flags are read as a UInt16 at offset 0,
                    // priority from byte 2 and quest type from byte 8.
                    case "DNAM" when f.Data.Length >= 12:
                        qe.Flags = BitConverter.ToUInt16(f.Data, 0);
                        qe.Priority = f.Data[2];
                        qe.QuestType = f.Data[8];
                        break;
                    case "INDX" when f.Data.Length >= 2:
                        curStage = new QuestStage { Index = BitConverter.ToUInt16(f.Data, 0) };
                        qe.Stages.Add(curStage);
                        break;
                    // Only the first CNAM after an INDX is kept as that stage's log entry. A CNAM
                    // before any INDX is ignored.
                    case "CNAM" when curStage != null && string.IsNullOrEmpty(curStage.LogEntry):
                        curStage.LogEntry = ReadTextField(f.Data);
                        break;
                    case "QOBJ" when f.Data.Length >= 2:
                        qe.Objectives.Add(new QuestObjective { Index = BitConverter.ToUInt16(f.Data, 0) });
                        curObj = qe.Objectives.Count - 1;
                        break;
                    // Likewise, only the first NNAM after a QOBJ sets that objective's text.
                    case "NNAM" when curObj >= 0 && curObj < qe.Objectives.Count && string.IsNullOrEmpty(qe.Objectives[curObj].Text):
                        qe.Objectives[curObj].Text = ReadTextField(f.Data);
                        break;
                    case "ALST" when f.Data.Length >= 4:
                        qe.Aliases.Add(new QuestAlias { Id = (int)BitConverter.ToUInt32(f.Data, 0) });
                        break;
                    // ALID always names the most recently added alias. An ALID before any ALST is
                    // ignored.
                    case "ALID" when qe.Aliases.Count > 0:
                        qe.Aliases[^1].Name = ReadZStringField(f.Data);
                        break;
                }
            }
            // The quest's scenes.
            foreach (var (sceneFormId, sceneEditorId) in esm.ScenesForQuest(quest.FormId, DefaultRecordLimit))
            {
                // Scenes are listed by editor id only. An empty id falls back to "Scene_" plus the
                // hex form id, for example "Scene_0001A2B3".
                qe.Scenes.Add(new SceneEdit
                {
                    EditorId = string.IsNullOrEmpty(sceneEditorId) ? "Scene_" + sceneFormId.ToString("X8") : sceneEditorId,
                });
            }
            // _quest is replaced only after the full parse, so any earlier quest edit stays in
            // place until this point.
            _quest = qe;
            return QuestState();
        }
    }
}
