/*
 * Checks the review-prompt policy's timing rules by making a new policy for each step over one
 * shared saved string, so each instance reads back what the one before it wrote through its save
 * callback. Times are whole seconds, counted in days of 86400.
 */
using System;
using PuppetAtelier;
using Xunit;

public class AppleReviewPolicyTests
{
    const long Day = 86400;
    string saved;

    /// <summary>
    /// Each call builds a policy from the last written JSON, and its callback keeps whatever the
    /// policy writes, as a new run of the game would find it.
    /// </summary>
    AppleReviewPolicy Policy(long now) => new AppleReviewPolicy(saved, now, json => saved = json);

    // Three sessions on three days, each in a new run of the game.
    long ThreeSessions(long start)
    {
        // The policy's own time stays at start while each session moves one day later, so the
        // three sessions fall on three separate days.
        for (int i = 0; i < 3; i++) Policy(start).CompletedSession(start + i * Day);
        return start + 2 * Day;
    }

    [Fact]
    public void AskingWaitsForThreeSessionsOnSeparateDaysAndAWeek()
    {
        long start = 1_000 * Day;
        var first = Policy(start);
        first.CompletedSession(start);
        first.CompletedSession(start + 2 * Day);
        // Two sessions are not enough, even eight days after the first.
        Assert.False(first.Eligible(start + 8 * Day, "1.0"));

        ThreeSessions(start);
        Assert.False(Policy(start).Eligible(start + 6 * Day, "1.0"));
        Assert.True(Policy(start).Eligible(start + 7 * Day, "1.0"));
        // An empty version string is refused even when the sessions and the time qualify.
        Assert.False(Policy(start).Eligible(start + 7 * Day, ""));
    }

    [Fact]
    public void ARequestRunsOnceAndNotAgainForTheSameVersionOrWithinNinetyDays()
    {
        long start = 1_000 * Day;
        ThreeSessions(start);
        int asked = 0;
        var policy = Policy(start);
        Assert.True(policy.Request(start + 8 * Day, "1.0", () => asked++));
        Assert.False(policy.Request(start + 8 * Day, "1.1", () => asked++));
        // After one request, that version is never asked again, and another version waits until
        // more than 60 days have passed.
        Assert.False(Policy(start).Eligible(start + 200 * Day, "1.0"));
        Assert.False(Policy(start).Eligible(start + 60 * Day, "1.1"));
        Assert.True(Policy(start).Eligible(start + 100 * Day, "1.1"));
        Assert.Equal(1, asked);
    }

    [Fact]
    public void ADamagedStateDisablesReviews()
    {
        saved = "{\"firstSeen\":0}";
        Assert.Throws<ArgumentException>(() => Policy(1));
    }
}
