/*
 * Checks a multiplication gate that reads the time through a lambda over the test's own now field
 * and draws its questions from a seeded Random. Tests move time by adding to now, so waits pass at
 * once. The three tests cover which questions are asked, how typing and submitting behave, and how
 * misses raise the wait and are later forgotten.
 */
using System;
using PuppetAtelier;
using Xunit;

public class ParentalGateTests
{
    float now;

    /// <summary>
    /// A fixed seed makes every run ask the same questions.
    /// </summary>
    ParentalGate Gate(int seed = 3) => new ParentalGate(() => now, new Random(seed));

    static void Type(ParentalGate gate, int value)
    {
        // Presses each decimal digit in turn: 42 presses 4, then 2.
        foreach (char c in value.ToString()) gate.Press(ParentalGate.Digit(c));
    }

    [Fact]
    public void QuestionsAreNeverEasyNorTheSamePairTwiceInARow()
    {
        var gate = Gate();
        for (int i = 0; i < 200; i++)
        {
            int a = gate.A, b = gate.B;
            Assert.InRange(a, ParentalGate.Lowest, ParentalGate.Highest);
            Assert.True(gate.Answer >= ParentalGate.MinimumProduct);
            gate.Ask();
            // Both orders are checked, so 3 × 4 followed by 4 × 3 counts as the same pair.
            Assert.False(gate.A == a && gate.B == b || gate.A == b && gate.B == a);
        }
    }

    [Fact]
    public void TheRightAnswerOpensAndTypingStopsAtThreeDigits()
    {
        var gate = Gate();
        // Submitting with nothing typed is Ignored and does not count as a miss.
        Assert.Equal(ParentalGate.Result.Ignored, gate.Submit());
        for (int i = 0; i < 3; i++) Assert.True(gate.Press(1));
        Assert.False(gate.Press(1));
        Assert.True(gate.Erase());
        Assert.Equal("11", gate.Typed);
        while (gate.Erase()) { }
        Type(gate, gate.Answer);
        Assert.Equal(ParentalGate.Result.Correct, gate.Submit());
        Assert.Equal(0, gate.Misses);
    }

    [Fact]
    public void AMissWaitsLongerEachTimeAsksAnewAndIsForgottenAfterAQuiet()
    {
        var gate = Gate();
        // The waits double from 5 to 20 seconds, then hold at 30.
        float[] waits = { 5f, 10f, 20f, 30f, 30f };
        foreach (float wait in waits)
        {
            var asked = (gate.A, gate.B);
            Type(gate, gate.Answer + 1);
            Assert.Equal(ParentalGate.Result.Wrong, gate.Submit());
            Assert.NotEqual(asked, (gate.A, gate.B));
            Assert.True(gate.CoolingDown);
            Assert.Equal((int)wait, gate.SecondsLeft);
            Assert.False(gate.Press(1));
            now += wait;
            Assert.False(gate.CoolingDown);
        }
        Assert.Equal(5, gate.Misses);

        // Once ForgetAfter has passed, the count starts over: the next miss is the first, with the
        // 5 second wait.
        now += ParentalGate.ForgetAfter + 1;
        Type(gate, gate.Answer + 1);
        gate.Submit();
        Assert.Equal(1, gate.Misses);
        Assert.Equal(5, gate.SecondsLeft);
    }
}
