ScriptName Fragments:Quests:QF_SourceScriptCheck extends Quest
; A hand-written source script for checking the source interpreter on a running server: the
; console runs its event ("papyrus event <player> <quest> QF_SourceScriptCheck OnQuestInit"), and a
; quest whose VMAD names it runs its stage 20 fragment when the quest reaches stage 20. Both give
; the player RewardItem, a property of the quest's VMAD.

Form Property RewardItem Auto

Event OnQuestInit()
    int count = Reward(2)
    If count > 2
        Game.GetPlayer().AddItem(RewardItem, count)
    Else
        Game.GetPlayer().AddItem(RewardItem, 1)
    EndIf
EndEvent

Function Fragment_Stage_0020_Item_00()
    If GetStage() == 20
        Game.GetPlayer().AddItem(RewardItem, Reward(0))
    EndIf
EndFunction

int Function Reward(int base)
    Return base + 1
EndFunction
