/*
 * Checks the help tour on the bench: the help button opens it, three cards step by with their
 * titles, and the last next press removes both card and veil.
 */
using PuppetAtelier;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class TourTests
{
    [Fact]
    public void TheHelpButtonStartsTheTourWhoseNextStepsThroughThreeCardsAndFinishes()
    {
        var game = new Game().Start().Bench();
        Assert.False(game.App.UI.TourOpen);

        game.Press("help");
        // Each pass checks the step number and the localised title of the shown card, then presses
        // next; the third press ends the tour.
        for (int step = 1; step <= 3; step++)
        {
            Assert.Equal(step, game.App.UI.TourStep);
            Assert.Equal(Loc.T(step == 1 ? "tour.colors.title" : step == 2 ? "tour.paint.title" : "tour.views.title"),
                game.Root.Q("tour-card").Q<Label>(className: "tour-title").text);
            game.Press("tour-next");
        }
        Assert.False(game.App.UI.TourOpen);
        Assert.Null(game.Root.Q("tour-card"));
        Assert.Null(game.Root.Q("tour-veil"));
    }
}
