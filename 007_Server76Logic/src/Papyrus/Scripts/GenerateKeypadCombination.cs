/*
 * OnMenuItemRun draws a random code, finds the keypad reference and stores the code in
 * TerminalNetManager under that reference. TryGetTerminalTokens later reads the code back for the
 * same keypad. It turns each digit into a form from the KeypadDigitsList form list, paired with a
 * token name taken from the terminal's text. Both methods find the keypad the same way, so a
 * change in one must be matched in the other or the lookup misses. TryGetTerminalTokens returns
 * true on every path and adds entries only when all lookups succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.ESM;
using Server76.Logic.ESM.Signatures;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.NetworkHandling;
using Server76.Logic.Papyrus;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Classes;
using Server76.Logic.World.Managers;
using ESMProcessor = Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.Papyrus.Scripts;

/// <summary>
/// Generates a random keypad combination when the configured terminal menu item runs,
/// and supplies the matching digit forms for the terminal's keypad/code tokens.
/// </summary>
public class GenerateKeypadCombination : ScriptBase
{
    // Maps each keypad/code token found in the terminal text to the digit form
    // of the generated combination for the linked keypad.
    public override bool TryGetTerminalTokens(TesObject terminalRef,
        List<Tuple<uint, uint>> textForms, List<Tuple<uint, uint>> textValues)
    {
        // Every early exit returns true without adding any entries.
        if (terminalRef == null)
            return true;

        uint keypadLinkKeyword = GetObjectProperty("KeypadLinkKeyword");
        // When originalFormID is nonzero, it is used as the record key instead of EntityId.
        REFR localTerminal = worldStateService.DataService
            .Get<REFR>(terminalRef.originalFormID != 0 ? terminalRef.originalFormID : terminalRef.EntityId);
        uint keypadRef;
        // By default the keypad is the reference the terminal links to through KeypadLinkKeyword.
        // With SetKeypadCodeOnSelf true, the terminal itself is the keypad, falling back to its
        // EntityId when no REFR record is found.
        if (!GetBooleanProperty("SetKeypadCodeOnSelf", false))
        {
            if (!keypadLinkKeyword.Equals(0) && localTerminal?.Linkedreferences?.TryGetValue(keypadLinkKeyword, out uint linked) == true)
                keypadRef = linked;
            else
                return true;
        }
        else
        {
            keypadRef = ((ESMProcessor.TESForm?)localTerminal)?.FormID ?? terminalRef.EntityId;
        }

        // If no code is stored for this keypad, for example because the menu item has not run yet,
        // the token lists are left untouched.
        if (keypadRef == 0 || !worldStateService.TerminalNetManager.TryGetGeneratedKeypadCode(keypadRef, 0, out uint code))
            return true;

        uint digitsList = GetObjectProperty("KeypadDigitsList");
        var digitForms = worldStateService.DataService.Get<FLST>(digitsList)?.Formids;
        uint terminalBaseId = localTerminal?.Reference ?? terminalRef.ReferenceFormID;
        TERM terminal = worldStateService.DataService.Get<TERM>(terminalBaseId);
        // At least ten forms are needed so that any digit from 0 to 9 can index the list.
        if (digitForms == null || digitForms.Count < 10 || terminal == null)
            return true;

        // Same clamp as OnMenuItemRun, 1 to 9 digits. Nine digits keep the code at most 999999999,
        // which fits in a uint.
        int codeLength = Math.Clamp(GetIntProperty("codeLength", 6), 1, 9);
        // Restores leading zeros lost when the code was stored as a number. With codeLength 6,
        // code 4217 becomes "004217".
        string digits = code.ToString().PadLeft(codeLength, '0');
        // Keeps token names that contain "keypad" or "code", ignoring case, and drops duplicates
        // that differ only in case.
        var tokenNames = TerminalTokenNames(terminal)
            .Where(name => name.Contains("keypad", StringComparison.OrdinalIgnoreCase)
                || name.Contains("code", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Digits pair with token names by position, and anything left over is dropped. Six digits
        // and four tokens add four entries.
        for (int i = 0; i < Math.Min(digits.Length, tokenNames.Count); i++)
        {
            int digit = digits[i] - '0';
            // The digit value is the index into the digit list, so entry 0 must be the form for 0
            // and entry 9 the form for 9.
            textForms.Add(Tuple.Create(DangerRoomManager.TokenKey(tokenNames[i]), digitForms[digit]));
        }
        return true;
    }

    /// <summary>
    /// Scans the body texts, then each menu item's item, response and display text, skipping null
    /// or empty strings.
    /// </summary>
    private static IEnumerable<string> TerminalTokenNames(TERM terminal)
    {
        foreach (string? value in terminal.Bodytext.Select(value => value.Text)
            .Concat(terminal.Menuitems.SelectMany(item => new[] { item.Itemtext, item.Responsetext, item.Displaytext })))
        {
            if (string.IsNullOrEmpty(value))
                continue;

            // Finds text such as <Token.Name or <Token=Name, ignoring case, and yields the
            // captured name.
            foreach (Match match in Regex.Matches(value, @"<Token(?:[.=](?<name>[A-Za-z0-9_]+)|=(?<value>[A-Za-z0-9_]+))", RegexOptions.IgnoreCase))
                yield return match.Groups["name"].Success ? match.Groups["name"].Value : match.Groups["value"].Value;
        }
    }

    public override void OnMenuItemRun(AccountSession session, TesObject terminalRef,
        uint menuItemId, uint terminalBaseId)
    {
        // Acts only for the menu item whose id equals the RunOnMenuID property, which defaults to
        // 0.
        if (terminalRef == null || (int)menuItemId != GetIntProperty("RunOnMenuID", 0))
            return;

        // Clamped to 1 to 9 digits so the code fits in a uint. For example, a codeLength of 12
        // gives 9 digits.
        int length = Math.Clamp(GetIntProperty("codeLength", 6), 1, 9);

        // Builds the code one digit at a time: drawing 3, 0, 7 gives 3, then 30, then 307. A
        // leading 0 draw makes the number shorter, and TryGetTerminalTokens restores it by
        // padding.
        uint combination = 0;
        for (int i = 0; i < length; i++)
            combination = combination * 10 + (uint)Random.Shared.Next(0, 10);

        uint keypadLinkKeyword = GetObjectProperty("KeypadLinkKeyword");
        REFR terminal = worldStateService.DataService.Get<REFR>(terminalRef.originalFormID != 0 ? terminalRef.originalFormID : terminalRef.EntityId);
        uint keypadRef = 0;
        if (!GetBooleanProperty("SetKeypadCodeOnSelf", false))
        {
            if (!keypadLinkKeyword.Equals(0) && terminal?.Linkedreferences?.TryGetValue(keypadLinkKeyword, out uint linked) == true)
                keypadRef = linked;
        }
        else
        {
            keypadRef = ((ESMProcessor.TESForm?)terminal)?.FormID ?? terminalRef.EntityId;
        }

        // With no keypad found, only a debug line is written and nothing is stored.
        if (keypadRef == 0)
        {
            Logging.Write(LogLevel.Debug,
                "GenerateKeypadCombination: TERM {0} has no keypad link {1}",
                terminalBaseId.ToHex(), keypadLinkKeyword.ToHex());
            return;
        }

        // Store generated code keyed by keypad refr FormID, then refresh token data.
        worldStateService.TerminalNetManager.SetGeneratedKeypadCode(keypadRef, combination);
        worldStateService.TerminalNetManager.RefreshTokenData();
        Logging.Write(LogLevel.Info,
            "GenerateKeypadCombination: TERM {0} generated a {1}-digit code for keypad {2}",
            terminalBaseId.ToHex(), length, keypadRef.ToHex());
    }

    public override void Dispose()
    {
    }

    public GenerateKeypadCombination(VMAD esmData, WorldStateService worldStateService) : base(esmData, worldStateService)
    {
    }
}
