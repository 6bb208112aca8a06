/*
 * Kinds of large data transfer, numbered implicitly from 0 in declaration order: Inventory_Sync is
 * 0 and Workshop_Budget_Report is 21. Each real kind carries a Display attribute from
 * System.ComponentModel.DataAnnotations with a readable name, which can be read by reflection. The
 * alias members after the two counters reuse these same numbers.
 */
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.Data.Snapshots.Structs
{
    public enum LargeDataTransferTypes : int
    {
        /// <summary>
        /// Numbers come from position, so inserting a member here shifts every later value,
        /// including MAX_COUNT. Aliases follow the change because they refer to their targets by
        /// name.
        /// </summary>
        [Display(Name = "Inventory Sync")]                  Inventory_Sync,
        [Display(Name = "Inventory Update")]                Inventory_Update,
        [Display(Name = "Dynamic Terminal")]                Dynamic_Terminal,
        [Display(Name = "Text Replacement")]                Text_Replacement,
        [Display(Name = "Social Data Sync")]                Social_Data_Sync,
        [Display(Name = "Sync Delete Ref")]                  Sync_Delete_Ref,
        [Display(Name = "Character Customization")]         Character_Customization,
        [Display(Name = "Challenges")]                      Challenges,
        [Display(Name = "Recipe Conditions")]               Recipe_Conditions,
        [Display(Name = "Send Blueprint")]                  Send_Blueprint,
        [Display(Name = "Quest Text")]                      Quest_Text,
        [Display(Name = "Social Data Removal")]             Social_Data_Removal,
        [Display(Name = "Map Markers")]                     Map_Markers,
        [Display(Name = "Perk Cards")]                      Perk_Cards,
        [Display(Name = "Vivox Token")]                     Vivox_Token,
        [Display(Name = "Quest Target Update")]             Quest_Target_Update,
        [Display(Name = "Camp Vending Machine Inventory")]  Camp_Vending_Machine_Inventory,
        [Display(Name = "Shared INI Settings")]             Shared_Ini_Settings,
        [Display(Name = "Repair All Reciept")]              Repair_All_Reciept,
        [Display(Name = "Globals")]                         Globals,
        [Display(Name = "Daily Content")]                   Daily_Content,
        [Display(Name = "Workshop Budget Report")]          Workshop_Budget_Report,

        /// <summary>
        /// Implicitly 22, equal to the number of kinds above, and YOU_FORGOT_A_DATATRANSFER_TYPE
        /// follows as 23. Neither has a Display attribute.
        /// </summary>
        MAX_COUNT,
        YOU_FORGOT_A_DATATRANSFER_TYPE,
        /// <summary>
        /// Spellings other code uses for members above.
        /// </summary>
        CharacterCustomization = Character_Customization,
        DailyContent = Daily_Content,
        InventorySync = Inventory_Sync,
        InventoryUpdate = Inventory_Update,
        LargeDataQuestText = Quest_Text,
        MapMarkers = Map_Markers,
        PerkCards = Perk_Cards,
        QuestTargetUpdate = Quest_Target_Update,
        RECIPE_CONDITIONS = Recipe_Conditions,
        SocialDataRemoval = Social_Data_Removal,
        /// <summary>
        /// Names other code gives a transfer, each the kind whose data stream class it sends (the class the
        /// reading constructor of StartLargeDataTransferMsg builds for that kind).
        /// </summary>
        INITIAL_SYNC = Inventory_Sync,
        item = Inventory_Update,
        SocialData = Social_Data_Sync,
        Blueprint = Send_Blueprint,
        QuestText = Quest_Text,
        QuestData = Quest_Text,
        TESQuestInstanceText = Quest_Text,
        MapMarkerData = Map_Markers,
        PerkCardChanges = Perk_Cards,
        BabylonPerkCardInventory = Perk_Cards,
        LargeDataQuestTargetUpdate = Quest_Target_Update,
        TargetListUpdate = Quest_Target_Update,
        quest = Quest_Target_Update,
        LargeDataVendingInventory = Camp_Vending_Machine_Inventory,
        WORLD_SERVER_CONFIG = Shared_Ini_Settings,
        Global = Globals,
        /// <summary>
        /// Global and GameGlobalInfo both equal 19, the value of Globals.
        /// </summary>
        GameGlobalInfo = Globals
    }
}
