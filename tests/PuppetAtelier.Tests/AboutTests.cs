/*
 * Checks that the store rating and the four About-dialog feedback links open only after the gate
 * is answered. The rating URL lands in PlayerLoop.OpenedUrls, while the feedback links arrive
 * through the UI's OpenFeedbackUrl seam, which the test replaces so that each link is recorded.
 */
using System.Collections.Generic;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class AboutTests
{
    [Fact]
    public void FeedbackLinksAndTheRatingOpenOnlyPastTheGateThroughTheGamesSeams()
    {
        var game = new Game().Start();
        var caught = new List<string>();
        // Every feedback link reaching the seam is appended to caught, in order, so the test can
        // read what opened and when.
        game.App.UI.OpenFeedbackUrl = caught.Add;
        game.Press("settings");
        // The Linux edition is sold in no store, so it offers no rating.
        Assert.Null(game.Root.Q("rate-app"));

        // An edition with a store to rate in offers it, behind the gate.
        string rating = StoreReview.UrlFor(ReviewStore.GooglePlay, null, Application.identifier);
        game.App.UseReviews(new StoreReview(ReviewStore.GooglePlay, rating));
        game.Press("settings");
        game.Press("settings");
        game.Press("rate-app");
        Assert.True(game.App.UI.GateOpen);
        Assert.Empty(PlayerLoop.OpenedUrls);
        game.Answer();
        Assert.Equal(new[] { rating }, PlayerLoop.OpenedUrls);
        Assert.False(game.App.UI.DialogOpen);

        game.Press("settings-about");
        string platform = Application.platform.ToString(), language = Loc.Locale.tag;
        foreach (var (button, link) in new[]
                 {
                     ("about-feature", FeedbackLinks.Issue(false, Application.version, platform, language)),
                     ("about-bug", FeedbackLinks.Issue(true, Application.version, platform, language)),
                     ("about-privacy", FeedbackLinks.Policy(true, language)),
                     ("about-terms", FeedbackLinks.Policy(false, language)),
                 })
        {
            game.Press(button);
            Assert.True(game.App.UI.GateOpen);
            // The pressed link must not be in caught until the gate has been answered.
            Assert.DoesNotContain(link, caught);
            game.Answer();
            // The link that was just answered for must be the newest entry.
            Assert.Equal(link, caught[^1]);
            // The About dialog must still be open after each answer, so the next button in the
            // loop can be pressed.
            Assert.NotNull(game.Root.Q("about-dialog"));
        }
        // That makes one entry per link and nothing else.
        Assert.Equal(4, caught.Count);
        // Feedback goes only through the seam, never straight to the browser.
        Assert.Equal(new[] { rating }, PlayerLoop.OpenedUrls);
    }
}
