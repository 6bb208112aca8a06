/*
 * Keeps the game's global variables in memory and builds the messages that carry them to clients.
 * Two maps share the same index keys. globalValues holds every known value, seeded first from
 * stored GlobalSetting overrides and then from ESM GLOB records. globalValueClientDiffs holds only
 * the overrides plus later UpdateValueByFormId writes, and it is the only source for both client
 * packets. A change that must be both stored and sent needs UpdateValueByFormId and Persist, since
 * each does only half.
 */
using Server76.Logic.Common;
using Server76.Logic.Common.FormIDRemapper;
using Server76.Logic.Data.Snapshots.Components;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Messages.LargeDataTypes;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.Services;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using FormIndexLists = Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.World.Classes
{
    public class GlobalSettings
    {
        private readonly Dictionary<FormIndexLists.Globals, float> globalValues;
        private readonly Dictionary<FormIndexLists.Globals, float> globalValueClientDiffs;
        private readonly ESMDataService dataService;

        /// <summary>
        /// The data service and both maps must exist before SetDefaults runs, because SetDefaults
        /// queries the service and fills the maps.
        /// </summary>
        public GlobalSettings()
        {
            dataService = ServiceHost.GetService<ESMDataService>(true, false);
            globalValues = new Dictionary<FormIndexLists.Globals, float>();
            globalValueClientDiffs = new Dictionary<FormIndexLists.Globals, float>();
            SetDefaults();
        }

        public event Action<FormIndexLists.Globals> ValueChanged;

        /// <summary>
        /// changed is worked out before the write, so the first SetValue of an index fires
        /// ValueChanged even for 0, while repeating the same value does not. The client map is not
        /// touched, so the new value is not sent by GetPacket or GetNetworkPacket.
        /// </summary>
        public void SetValue(FormIndexLists.Globals index, float value)
        {
            bool changed = !globalValues.TryGetValue(index, out float existing) || existing != value;

            if (!globalValues.ContainsKey(index))
                globalValues.Add(index, 0);

            globalValues[index] = value;

            if (changed)
                ValueChanged?.Invoke(index);
        }

        /// <summary>
        /// An unknown index reads as 0, the same as a global that is stored as 0.
        /// </summary>
        public float GetValue(FormIndexLists.Globals index)
        {
            return globalValues.ContainsKey(index) ? globalValues[index] : 0;
        }

        /// <summary>
        /// The Value field of a GlobalSetting row is the global's form ID, so this lists each
        /// overridden form once. A null query result gives an empty list.
        /// </summary>
        public IReadOnlyList<uint> GetOverriddenGlobalFormIds()
        {
            var settings = dataService.Query<GlobalSetting>(item => item.Id > 0) ?? new();
            return settings.Select(g => g.Value).Distinct().ToList();
        }

        public void SetDefaults()
        {
            var items = this.dataService.Query<GlobalSetting>(item => item.Id > 0);
            var dataService = ServiceHost.GetService<ESMDataService>(true, false);

            if (items != null)
            {
                // Stored overrides go into both maps. Add throws if two rows map to the same
                // index, and this loop is outside the try below.
                foreach (var item in items)
                {
                    globalValues.Add((FormIndexLists.Globals)dataService.GetGLOBIndex(item.Value), item.GameValue);
                    globalValueClientDiffs.Add((FormIndexLists.Globals)dataService.GetGLOBIndex(item.Value), item.GameValue);
                }
            }

            try
            {
                var globals = dataService.Query<GLOB>(item => item.Signature == "GLOB");

                if (globals != null)
                {
                    foreach (var item in globals)
                    {
                        // GLOB defaults only fill indexes that have no override, so stored values
                        // win. GLOB defaults never enter the client map.
                        if (!globalValues.ContainsKey((FormIndexLists.Globals)dataService.GetGLOBIndex(item.FormID)))
                        {
                            globalValues.TryAdd((FormIndexLists.Globals)dataService.GetGLOBIndex(item.FormID), item.Fltv);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing GLOB query is logged, and the maps keep only the stored overrides.
                Logging.Write(LogLevel.Error, "No GLOB table found, database not yet ready. If not first run, this is a problem. Error: {0}", ex.Message.ToString());
            }
        }

        /// <summary>
        /// Sends the whole client map as one GameGlobalInfo large data transfer.
        /// </summary>
        public Server76.Logic.Data.Snapshots.Messages.StartLargeDataTransferMsg GetPacket()
        {
            return Server76.Logic.Data.Snapshots.MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = Data.Snapshots.Structs.LargeDataTransferTypes.GameGlobalInfo;
                item.DataStream = new LargeDataGlobalInfo
                {
                    Globals = globalValueClientDiffs.Select(a => new LargeDataGlobalInfo.GlobalInfo
                    {
                        GlobalIndex = a.Key,
                        GlobalValue = a.Value
                    }).ToList()
                };
            });
        }

        /// <summary>
        /// Writes both maps without raising ValueChanged or saving the value, and returns a
        /// transfer that holds only this one global.
        /// </summary>
        public Server76.Logic.Data.Snapshots.Messages.StartLargeDataTransferMsg UpdateValueByFormId(uint formId, float value)
        {
            var index = (FormIndexLists.Globals)dataService.GetGLOBIndex(formId);
            globalValues[index] = value;
            globalValueClientDiffs[index] = value;

            return Server76.Logic.Data.Snapshots.MessageTransformer.New<StartLargeDataTransferMsg>(item =>
            {
                item.TransferType = Data.Snapshots.Structs.LargeDataTransferTypes.GameGlobalInfo;
                item.DataStream = new LargeDataGlobalInfo
                {
                    Globals = new List<LargeDataGlobalInfo.GlobalInfo>
                    {
                        new LargeDataGlobalInfo.GlobalInfo
                        {
                            GlobalIndex = index,
                            GlobalValue = value
                        }
                    }
                };
            });
        }

        /// <summary>
        /// Writes a GlobalSetting row for <paramref name="formId"/>, updating in place if one
        /// already exists.
        /// </summary>
        public void Persist(uint formId, float value, string? label = null)
        {
            // Reuses the first row for this form ID or creates a new one; a null label keeps the
            // old text. The in-memory maps are not changed.
            var existing = dataService.Query<GlobalSetting>(item => item.Value == formId)?.FirstOrDefault();
            if (existing == null)
            {
                existing = new GlobalSetting { Value = formId };
            }
            existing.GameValue = value;
            existing.Text = label ?? existing.Text;
            dataService.Add(existing);
        }

        /// <summary>
        /// Builds the networked global variable snapshot from the client-visible global values.
        /// </summary>
        public Logic.Data.Snapshots.Components.NetworkedGlobalVariableSnapshotComponent GetNetworkPacket()
        {
            // Values are cast to uint, which drops the fraction (2.7 becomes 2), and they are sent
            // in the map's enumeration order without their indexes.
            return new Logic.Data.Snapshots.Components.NetworkedGlobalVariableSnapshotComponent(
                       Data.Snapshots.Structs.ComponentActions.optionUpdateLocal, 223u, 52u)
            {
                GlobalValues = globalValueClientDiffs.Select(item => (uint)item.Value).ToArray()
            };
        }
    }
}
