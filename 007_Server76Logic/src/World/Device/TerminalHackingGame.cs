/*
 * Builds and runs one terminal password minigame. Create picks words from a dictionary and
 * scatters them, plus bracket pairs, over a 384-character board of 32 rows by 12, then packs the
 * result into a state message. The constructor rebuilds that board from the message to find the
 * bracket bonuses. TryGuess and TryBonus then change the guess count, the solved flag and the set
 * of removed words, and both reject input once the game is solved or out of guesses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Server76.Common.Common;
using Server76.Logic.Data.Snapshots.Messages;

namespace Server76.Logic.World.Device;

internal sealed class TerminalHackingGame
{
    /// <summary>
    /// 32 rows of RowWidth characters; Create's shuffle of rows 0..31 and BuildBoard both depend on
    /// 32 × 12 matching this.
    /// </summary>
    internal const int BoardSize = 384;
    internal const int RowWidth = 12;
    internal const byte MaximumGuesses = 4;
    private readonly HashSet<int> removedWords = [];
    /// <summary>
    /// Opener positions already redeemed, so each bracket pair pays out once.
    /// </summary>
    private readonly HashSet<uint> usedBonuses = [];
    /// <summary>
    /// Maps each opener position to the position of its closer, as found by FindBonuses.
    /// </summary>
    private readonly Dictionary<uint, uint> bonuses;
    /// <summary>
    /// The guess refill can happen only once per game, however many bonuses are used.
    /// </summary>
    private bool resetUsed;

    internal TerminalHackingGame(HackingGameNetGameStateMessage state, int correctWordIndex)
    {
        State = state;
        CorrectWordIndex = correctWordIndex;
        // The board is rebuilt from the message rather than kept from Create, so a game built from
        // a received state finds the same brackets.
        bonuses = FindBonuses(BuildBoard(state));
    }

    internal HackingGameNetGameStateMessage State { get; }
    internal byte RemainingGuesses { get; private set; } = MaximumGuesses;
    internal int CorrectWordIndex { get; }
    internal bool Solved { get; private set; }
    internal long LockedUntil { get; private set; }

    internal static TerminalHackingGame Create(IEnumerable<string> dictionary, LockLevel level, Random random)
    {
        int length = level switch
        {
            LockLevel.Advanced => 6,
            LockLevel.Expert => 8,
            LockLevel.Master => 10,
            _ => 4,
        };

        // Keeps distinct trimmed, uppercased words of exactly the chosen length made only of A–Z,
        // shuffles them with random sort keys, and takes 6 to 12 (Next's upper bound is
        // exclusive); a small dictionary yields fewer.
        var words = dictionary
            .Where(word => !string.IsNullOrWhiteSpace(word))
            .Select(word => word.Trim().ToUpperInvariant())
            .Where(word => word.Length == length && word.All(letter => letter is >= 'A' and <= 'Z'))
            .Distinct()
            .OrderBy(_ => random.Next())
            .Take(random.Next(6, 13))
            .ToList();
        if (words.Count < 2)
        {
            throw new InvalidOperationException($"Terminal dictionary needs at least two distinct {length}-letter words.");
        }

        var garbage = Enumerable.Range(0, BoardSize)
            .Select(_ => "*!#@$%^-+=:_/\\?`"[random.Next("*!#@$%^-+=:_/\\?`".Length)])
            .ToArray();
        // A shuffled permutation of the 32 row numbers; words take the first entries and brackets
        // the following ones, so no two share a row.
        var rows = Enumerable.Range(0, 32).OrderBy(_ => random.Next()).ToArray();
        var state = new HackingGameNetGameStateMessage { Guesses = MaximumGuesses, Channel = 1 };
        for (int i = 0; i < words.Count; i++)
        {
            // The column offset keeps the word inside its row: for length 10 it is 0–2, so a word
            // in row 5 starts at 60, 61 or 62.
            int position = rows[i] * RowWidth + random.Next(RowWidth - length + 1);
            state.GameWords.Add(new GameWord(words[i], (ushort)position));
            Array.Copy(words[i].ToCharArray(), 0, garbage, position, length);
        }

        // Adds up to six bracket pairs, one per further shuffled row; with 12 words this uses
        // rows[12..17], within the 32 available.
        for (int i = words.Count; i < words.Count + System.Math.Min(6, words.Count); i++)
        {
            int start = rows[i] * RowWidth + random.Next(6), wrapper = random.Next("([{<".Length);
            garbage[start] = "([{<"[wrapper];
            // The closer lands 1 to (11 − column) cells right of the opener, so it stays in the
            // same row; an opener in column 4 puts its closer in column 5–11.
            garbage[start + random.Next(1, RowWidth - start % RowWidth)] = ")]}>"[wrapper];
        }

        // Sorting happens before the answer index is drawn, so CorrectWordIndex refers to this
        // sorted order.
        state.GameWords = state.GameWords.OrderBy(word => word.Position).ToList();
        // Every non-letter cell in board order; BuildBoard fills the empty cells from this list in
        // the same order to reproduce the board.
        state.GeneratedGarbageChars = garbage.Where(letter => letter is < 'A' or > 'Z').Select(letter => letter.ToString()).ToList();
        state.GameWordCount = (ushort)state.GameWords.Count;
        state.GarbageWordsCount = (ushort)state.GeneratedGarbageChars.Count;
        return new(state, random.Next(state.GameWords.Count));
    }

    internal bool TryGuess(int index, long now, out bool correct, out byte likeness)
    {
        correct = false;
        likeness = 0;
        if (Solved || RemainingGuesses == 0 || index < 0 || index >= State.GameWords.Count || removedWords.Contains(index))
        {
            return false;
        }

        correct = index == CorrectWordIndex;
        likeness = CountLikeness(State.GameWords[CorrectWordIndex].Word, State.GameWords[index].Word);
        if (correct)
        {
            Solved = true;
        }
        else if (--RemainingGuesses == 0)
        {
            // Running out sets a deadline 10,000 units after now; this class only records it and
            // does not check it.
            LockedUntil = now + 10_000;
        }
        return true;
    }

    internal bool TryBonus(uint index, Random random, out int removedIndex, out bool reset)
    {
        removedIndex = -1;
        reset = false;
        // usedBonuses.Add runs only for a valid opener, and it marks the bracket used even when
        // the payout below turns out empty.
        if (Solved || RemainingGuesses == 0 || !bonuses.ContainsKey(index) || !usedBonuses.Add(index))
        {
            return false;
        }

        var candidates = Enumerable.Range(0, State.GameWords.Count)
            .Where(candidate => candidate != CorrectWordIndex && !removedWords.Contains(candidate))
            .ToList();
        // The one-time refill fires with a 1-in-4 chance, or for certain when no dud is left;
        // otherwise a random remaining dud is removed.
        if (!resetUsed && (candidates.Count == 0 || random.Next(4) == 0))
        {
            resetUsed = true;
            RemainingGuesses = MaximumGuesses;
            reset = true;
        }
        else if (candidates.Count > 0)
        {
            removedIndex = candidates[random.Next(candidates.Count)];
            removedWords.Add(removedIndex);
        }

        return reset || removedIndex >= 0;
    }

    /// <summary>
    /// Counts positions where the letters match, so BOLT against BELT gives 3; null or
    /// unequal-length input gives 0.
    /// </summary>
    internal static byte CountLikeness(string password, string guess)
    {
        if (password is null || guess is null || password.Length != guess.Length)
        {
            return 0;
        }

        byte likeness = 0;
        for (int i = 0; i < password.Length; i++)
        {
            likeness += password[i] == guess[i] ? (byte)1 : (byte)0;
        }
        return likeness;
    }

    /// <summary>
    /// A '\0' cell marks a slot still to be filled, so garbage characters must never be '\0' and
    /// the list needs one entry per non-word cell.
    /// </summary>
    internal static char[] BuildBoard(HackingGameNetGameStateMessage state)
    {
        char[] board = new char[BoardSize];
        foreach (GameWord word in state.GameWords)
        {
            word.Word.CopyTo(0, board, word.Position, word.Word.Length);
        }

        int garbageIndex = 0;
        for (int i = 0; i < board.Length; i++)
        {
            if (board[i] == '\0')
            {
                board[i] = state.GeneratedGarbageChars[garbageIndex++][0];
            }
        }
        return board;
    }

    /// <summary>
    /// For each opener, scans right to the end of its row for the matching closer; a letter or
    /// digit in between cancels the pair, and other characters are skipped.
    /// </summary>
    internal static Dictionary<uint, uint> FindBonuses(char[] board)
    {
        const string openers = "([{<", closers = ")]}>";
        var pairs = new Dictionary<uint, uint>();
        for (int i = 0; i < board.Length; i++)
        {
            int wrapper = openers.IndexOf(board[i]);
            if (wrapper < 0)
            {
                continue;
            }

            int rowEnd = System.Math.Min(board.Length, (i / RowWidth + 1) * RowWidth);
            for (int j = i + 1; j < rowEnd; j++)
            {
                if (char.IsLetterOrDigit(board[j])) break;
                if (board[j] != closers[wrapper]) continue;
                pairs.Add((uint)i, (uint)j);
                break;
            }
        }
        return pairs;
    }
}
