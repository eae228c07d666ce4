using System;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// The multiplication gate in front of leaving the studio.
    ///
    /// The task is the product of two digits from 3 to 9. A miss gets no lecture
    /// and no praise, only a quiet wait that grows with the misses. The count
    /// starts over after a long quiet.
    ///
    /// The gate lives only in this session: killing the app clears it.
    /// </summary>
    public sealed class ParentalGate
    {
        /// <summary>The digits of the tasks.</summary>
        public const int Lowest = 3, Highest = 9;

        /// <summary>The lowest answer, so that easy tasks such as "3 times 3" cannot be asked.</summary>
        public const int MinimumProduct = 18;

        /// <summary>The longest typed answer.</summary>
        public const int MaxDigits = 3;

        /// <summary>The waits after each miss — a fifth miss waits no longer than the fourth.</summary>
        public static readonly float[] Cooldowns = { 5f, 10f, 20f, 30f };

        /// <summary>Misses after this quiet a while start counting from the first.</summary>
        public const float ForgetAfter = 600f;

        /// <summary>What a submitted answer did.</summary>
        public enum Result { Ignored, Wrong, Correct }

        public int A { get; private set; }
        public int B { get; private set; }
        public int Answer { get { return A * B; } }

        /// <summary>What the person has typed.</summary>
        public string Typed { get; private set; } = "";
        public int Misses { get; private set; }

        /// <summary>Counts every change around this gate, including the new task of a miss.</summary>
        public int Version { get; private set; }

        readonly Func<float> clock;
        readonly System.Random random;
        /// <summary>
        /// Negative infinity, so a new gate is never cooling down.
        /// </summary>
        float lockedUntil = float.NegativeInfinity;
        /// <summary>
        /// Negative infinity makes now - lastWrong infinite, so the first miss always counts as
        /// one.
        /// </summary>
        float lastWrong = float.NegativeInfinity;

        public ParentalGate(Func<float> clock = null, System.Random random = null)
        {
            this.clock = clock ?? (() => Time.realtimeSinceStartup);
            this.random = random ?? new System.Random();
            Ask();
        }

        public bool CoolingDown { get { return clock() < lockedUntil; } }

        public int SecondsLeft
        {
            get
            {
                if (!CoolingDown) return 0;
                // Rounds up: 4.2 seconds left shows 5, and any time still locked shows at least 1,
                // never 0.
                return Mathf.CeilToInt(lockedUntil - clock());
            }
        }

        /// <summary>One digit in words.</summary>
        public static string Word(int n)
        {
            // Only 3 to 9 have word keys; any other number falls back to Loc.Integer.
            if (n < Lowest || n > Highest) return Loc.Integer(n, true);
            // The key for n sits at n - Lowest: 3 is index 0, 9 is index 6.
            return Loc.T(NumberKeys[n - Lowest]);
        }

        public string Question
        {
            get { return Loc.T("gate.question", "a", Word(A), "b", Word(B)); }
        }

        /// <summary>A task the person has to work out — never the same one twice in a row.</summary>
        public void Ask()
        {
            int a, b;
            for (;;)
            {
                // Random.Next excludes its upper bound, hence Highest + 1.
                a = random.Next(Lowest, Highest + 1);
                b = random.Next(Lowest, Highest + 1);
                // It always moves, also not to the same pair swapped: a
                // miss could otherwise be decided by guessing a digit.
                if (a * b < MinimumProduct) continue;
                if (a == A && b == B) continue;
                if (a == B && b == A) continue;
                break;
            }
            A = a;
            B = b;
            Typed = "";
            Version++;
        }

        /// <summary>One key of the pad — further digits are refused.</summary>
        public bool Press(int digit)
        {
            // The pad stays frozen through a cooldown, and only 0 to 9 are keys.
            if (CoolingDown || digit < 0 || digit > 9) return false;
            if (Typed.Length >= MaxDigits) return false;

            Typed += ((char)('0' + digit)).ToString();
            Version++;
            return true;
        }

        /// <summary>The key that lets a digit go back against a misread.</summary>
        public bool Erase()
        {
            if (CoolingDown || Typed.Length == 0) return false;

            Typed = Typed.Substring(0, Typed.Length - 1);
            Version++;
            return true;
        }

        public Result Submit()
        {
            if (CoolingDown || Typed.Length == 0) return Result.Ignored;

            // Typed holds at most three ASCII digits, so the parse cannot fail or overflow.
            int value = int.Parse(Typed, System.Globalization.CultureInfo.InvariantCulture);
            if (value == Answer)
            {
                // Success clears the misses but keeps the task.
                Misses = 0;
                Typed = "";
                Version++;
                return Result.Correct;
            }

            float now = clock();
            // A miss more than 600 seconds after the previous one starts the count over at one.
            if (now - lastWrong > ForgetAfter) Misses = 0;
            Misses++;
            lastWrong = now;
            // Misses 1, 2 and 3 wait 5, 10 and 20 seconds; the fourth and every later miss waits
            // 30, because Min holds the index at the last entry.
            lockedUntil = now + Cooldowns[Mathf.Min(Misses, Cooldowns.Length) - 1];
            // The new task also clears Typed, so the wrong answer is gone when the wait ends.
            Ask();
            return Result.Wrong;
        }

        /// <summary>The digit of what the keyboard typed, or -1.</summary>
        public static int Digit(char c)
        {
            // IsDigit also accepts other scripts' decimal digits, and GetNumericValue maps those
            // to 0 to 9 as well.
            if (!char.IsDigit(c)) return -1;
            return (int)char.GetNumericValue(c);
        }

        /// <summary>The catalogue keys of the digits in words.</summary>
        public static readonly string[] NumberKeys =
        {
            "gate.number.3", "gate.number.4", "gate.number.5", "gate.number.6",
            "gate.number.7", "gate.number.8", "gate.number.9",
        };
    }
}
