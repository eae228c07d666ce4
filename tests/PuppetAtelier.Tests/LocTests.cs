/*
 * Tests the localisation layer. It covers the English table's coverage of every key the game
 * passes in, the filling of arguments and nested phrases, and English plurals. It also covers
 * exceptions marked with a phrase, fallback for unknown keys, locale number and date formatting,
 * and switching locale. xUnit builds a new instance for each test, so the constructor starts Loc
 * again before every one; the tests then work through Loc's static members.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PuppetAtelier;
using Xunit;

namespace PuppetAtelier.Tests
{
    public class LocTests
    {
        /// <summary>Every literal key the game passes to Loc.T, Loc.Plural, Loc.Mark, Phrase.Of, Say and GateDialog,
        /// with the names of the arguments its callers pass; #count marks a plural.</summary>
        const string Keys =
            "about.bug about.description about.feature about.feedback_note about.gate_intro about.privacy about.terms " +
            "about.text_size about.title about.version(version) app.name atelier.brush atelier.help.tip " +
            "atelier.history(#count) atelier.photo.tip atelier.reset.action atelier.reset.message atelier.reset.tip " +
            "atelier.reset.title atelier.reset.toast atelier.save atelier.save.short atelier.tools brush.hardness " +
            "brush.hardness.soft(min,max) brush.hardness.tip(limit) brush.lock_part brush.mirror brush.neutral " +
            "brush.neutral.tip brush.opacity brush.opacity.tip brush.pen brush.pen.tip brush.region.lock_hint " +
            "brush.rotation brush.size brush.size.floor brush.stamp.hint(left,right) brush.stamp_group.tip(group) " +
            "brush.summary(size,opacity,hardness) brush.summary.stamp(size,rotation) brush.title challenge.pill " +
            "challenge.title challenge.toast.all challenge.toast.one(progress) colors.base_coat colors.base_coat.compact " +
            "colors.base_coat.done(code) colors.base_coat.tip colors.full colors.mix colors.my_palette colors.recent " +
            "colors.remove colors.remove.tip colors.save colors.save.tip colors.well.tip(code) common.back " +
            "common.back_to_painting common.cancel common.close creation.copy(name) creation.untitled dialog.delete.confirm " +
            "dialog.delete.message(name) dialog.delete.title dialog.rename.title error.already_in_gallery " +
            "error.creation_missing error.export_exists error.invalid_id error.missing_puppet error.needs_version " +
            "error.no_valid_save(id) error.not_in_trash error.preview_undecodable error.preview_version error.readback " +
            "error.undecodable fatal.copies fatal.surfaces(format) fatal.title format.centimetres(value) " +
            "format.degrees(value) gallery.delete.action gallery.delete.message gallery.delete.tip gallery.delete.title " +
            "gallery.deleted(name) gallery.display.tip gallery.duplicate.tip gallery.edit gallery.empty gallery.first " +
            "gallery.meta(blank,date) gallery.more.tip gallery.rename.save gallery.rename.tip gallery.rename.title " +
            "gallery.search gallery.search.none(query) gallery.subtitle gallery.title gallery.undo gallery.warnings " +
            "gate.check.tip gate.erase.tip gate.intro gate.number.3 gate.number.4 gate.number.5 gate.number.6 gate.number.7 " +
            "gate.number.8 gate.number.9 gate.question(a,b) gate.title gate.wait(#count) hint.autosave hint.fill " +
            "hint.fill.touch hint.lock hint.stamps.touch home.bubble.first home.bubble.second " +
            "home.card.meta(blank,strokes,saved) home.challenges home.challenges.note home.challenges.title home.choose " +
            "home.choose_new home.choose_new.short home.continue home.continue.short home.current(blank,name) home.gallery " +
            "home.gallery.short home.hero home.pick_up home.saved.hours(#count) home.saved.minutes(#count) home.saved.now " +
            "home.saved.on(date) home.strokes(#count) home.tip_jar photo.angle photo.background photo.copy photo.copy.tip " +
            "photo.export.portrait photo.export.square photo.finish photo.frame(format,width,height) photo.light " +
            "photo.light.tip photo.note photo.portrait photo.pose photo.pose.tip photo.reveal photo.share.portrait " +
            "photo.share.square photo.square photo.title save.chip.failed save.chip.saved save.chip.saving " +
            "save.chip.saving.tip save.chip.unsaved save.chip.unsaved.tip save.export.done(location) " +
            "save.export.download(name) save.export.failed(detail) save.export.location_ios save.failed.export " +
            "save.failed.export.tip save.failed.leave save.failed.leave_detail(detail) save.failed.leave_message " +
            "save.failed.quit save.failed.quit_detail(detail) save.failed.quit_message save.failed.retry save.failed.title " +
            "selection.hint selection.hint.touch selection.part_count(#count) selection.parts(#count) selection.start " +
            "selection.subtitle selection.surprise selection.surprise.tip selection.title settings.canvas " +
            "settings.canvas.large.tip settings.canvas.small.tip settings.cursor_ring settings.hints settings.hints.detail " +
            "settings.key_caps settings.left_handed settings.left_handed.detail settings.music " +
            "settings.note.large(shortcuts) settings.note.small(shortcuts) settings.note.touch settings.note.touch_mobile " +
            "settings.pen.detail settings.rate settings.reduce_motion settings.shortcuts.all(tools,shortcuts) " +
            "settings.shortcuts.tools(keys) settings.sound settings.text_size settings.text_size.detail " +
            "settings.text_size.system settings.title status.deleted(name) status.export_download(name) " +
            "status.exported_copy(location) status.fresh status.left_unsaved status.moved(blank) status.new_failed(detail) " +
            "status.photo_copied status.photo_copy_failed(detail) status.photo_exported(path) status.photo_failed(detail) " +
            "status.photo_shared status.preview_unavailable(detail) status.recovered status.renamed(name) status.restored " +
            "status.save_failed status.saved status.showing_backup status.unsaved status.welcome tips.cancelled tips.check " +
            "tips.checking tips.complete(app) tips.deferred tips.edition tips.failed tips.finishing tips.intro(app) " +
            "tips.needs_confirmation tips.none tips.price_unavailable tips.purchasing tips.ready tips.recovering " +
            "tips.stalled tips.start_failed tips.still_waiting tips.store_unavailable tips.stripe_continue " +
            "tips.stripe_failed tips.stripe_opened tips.stripe_ready tips.terms tips.title tips.unverified " +
            "tips.welcome(app) tool.key.tip(tool,key) tool.stamp tool.stamp.named(stamp) tool.with_region(tool,region) " +
            "tour.colors.text tour.colors.text.touch tour.colors.title tour.next tour.paint.text tour.paint.text.touch " +
            "tour.paint.title tour.skip tour.views.text tour.views.text.touch tour.views.title tutorial.compact.1 " +
            "tutorial.desktop.1 tutorial.desktop.2 tutorial.desktop.3 tutorial.desktop.4 tutorial.desktop.note(stamps) " +
            "tutorial.mobile.1 tutorial.mobile.2 tutorial.mobile.3 tutorial.mobile.4 tutorial.mobile.note " +
            "tutorial.stamps(left,right) tutorial.start tutorial.title view.title ";

        /// <summary>
        /// Runs before each test, so every test sees Loc freshly started with an empty argument
        /// array.
        /// </summary>
        public LocTests() => Loc.Start(Array.Empty<string>());

        [Fact]
        public void EnglishTableHasEveryKeyWithItsPlaceholders()
        {
            // RemoveEmptyEntries drops the empty piece left by the trailing space in Keys.
            foreach (string item in Keys.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // For "brush.hardness.soft(min,max)", open is 19, so the key is the first 19
                // characters. The names come from 28 - 19 - 2 = 7 characters after the bracket,
                // "min,max", which split into min and max.
                int open = item.IndexOf('(');
                string key = open < 0 ? item : item.Substring(0, open);
                string[] names = open < 0 ? Array.Empty<string>() : item.Substring(open + 1, item.Length - open - 2).Split(',');
                // A lone #count marks a plural key. It is checked only by looking for the count in
                // the output, and it is not passed through Loc.T.
                if (names.Length == 1 && names[0] == "#count")
                {
                    Assert.Contains("7", Loc.Plural(key, 7));
                    continue;
                }
                // Builds alternating name and value pairs; names min and max give "min", "<min>",
                // "max", "<max>". The angle-bracketed values make each filled placeholder easy to
                // find in the output.
                var args = names.SelectMany(name => new object[] { name, "<" + name + ">" }).ToArray();
                string text = Loc.T(key, args);
                // Loc.T hands back the key itself when the table lacks it, as
                // MissingKeyFallsBackToTheKey shows, so equality means the key is missing.
                Assert.False(text == key, key + " is not in the English table");
                foreach (string name in names) Assert.True(text.Contains("<" + name + ">"), key + " has no {" + name + "}: " + text);
                // A brace left after filling means the table's text names a placeholder that the
                // callers' argument list does not supply.
                Assert.DoesNotContain("{", text);
            }
        }

        [Fact]
        public void ArgumentsAndNestedPhrasesAreFilledIn()
        {
            // The inner Phrase is passed as an argument value; the expected text shows it rendered
            // into the outer phrase where its detail goes.
            var phrase = Phrase.Of("status.photo_copy_failed", "detail", Phrase.Of("error.readback"));
            Assert.Equal("The photo could not be copied: The painting could not be read back from the graphics card.", phrase.Text);
            // Loc.T also accepts a Phrase as an argument value, so the application name is looked
            // up rather than written in.
            Assert.Equal("Thank you for playing Puppet Atelier!", Loc.T("tips.welcome", "app", Phrase.Of("app.name")));
        }

        [Fact]
        public void EnglishPluralsPickOneOrOther()
        {
            Assert.Equal("1 stroke", Loc.Plural("home.strokes", 1));
            Assert.Equal("2 strokes", Loc.Plural("home.strokes", 2));
            // Zero takes the same form as two in English; the hour case shows that a singular form
            // need not contain the digit.
            Assert.Equal("0 strokes", Loc.Plural("home.strokes", 0));
            Assert.Equal("saved an hour ago", Loc.Plural("home.saved.hours", 1));
        }

        [Fact]
        public void MarkedExceptionComesBackAsItsPhraseEvenFromAWorker()
        {
            // Mark attaches a key and its arguments to the exception; the exception's own message
            // is separate text.
            var marked = Loc.Mark(new IOException("No valid save generation for abc."), "error.no_valid_save", "id", "abc");
            // Saves run on a worker and come back wrapped by Task.Wait.
            var problem = Task.Run(() => Loc.Problem(new AggregateException(marked))).Result;
            Assert.Equal("error.no_valid_save", problem.Key);
            // The text is also read on another thread and must contain the id argument.
            Assert.Contains("abc", Task.Run(() => problem.Text).Result);
            // An exception with no mark comes back with its own message as the text.
            Assert.Equal("Disk full", Loc.Problem(new IOException("Disk full")).Text);
        }

        [Fact]
        public void MissingKeyFallsBackToTheKey()
        {
            // Arguments given for a missing key are ignored, and the key comes back unchanged.
            Assert.Equal("no.such.key", Loc.T("no.such.key", "name", "x"));
            Assert.Equal("no.such.plural", Loc.Plural("no.such.plural", 3));
        }

        [Fact]
        public void NumbersAndDatesFollowTheLocaleFormat()
        {
            // Percent takes a fraction, so 1.25 is shown as 125%.
            Assert.Equal("125%", Loc.Percent(1.25));
            // The expected results fit at most one and at least zero fraction digits: 1234.5 keeps
            // ".5" and gains a group comma, while 12.0 loses its fraction.
            Assert.Equal("1,234.5", Loc.Number(1234.5, 1, 0));
            Assert.Equal("12", Loc.Number(12.0, 1, 0));
            Assert.Equal("Mar 5, 2024", Loc.Date(new DateTime(2024, 3, 5)));
            // Arabic-Indic digits with Indian grouping: the pattern's secondary group size and the locale's own signs.
            var arabic = new LocaleFormat { digits = "٠١٢٣٤٥٦٧٨٩", decimalSign = "٫", groupSign = "٬", percentSign = "٪", minusSign = "-",
                pattern = "#,##,##0.###", percent = "#,##0%", date = "d/M/y", minimumGrouping = 1 };
            // The pattern groups the last three digits and then pairs, so 1234567 splits as 12,
            // 34, 567. Each part is written with the locale's digits and its group sign.
            Assert.Equal("١٢٬٣٤٬٥٦٧", Loc.Number(1234567, 0, 0, true, arabic));
            // The pattern d/M/y gives day 5 and month 3 with no leading zeros, in the locale's
            // digits.
            Assert.Equal("٥/٣/٢٠٢٤", Loc.Date(new DateTime(2024, 3, 5), arabic));
        }

        [Fact]
        public void UseOfAnUnknownLocaleFallsBackToEnglishAndBumpsTheVersion()
        {
            // Version is read first so the test can show that switching, even to a fallback,
            // raises it.
            int version = Loc.Version;
            // fr-CA is expected to be unknown, so Tag and the first entry of ChainIds become "en".
            Loc.Use("fr-CA");
            Assert.Equal("en", Loc.Tag);
            Assert.Equal("en", Loc.ChainIds[0]);
            Assert.True(Loc.Version > version);
            Assert.Equal("Puppet Atelier", Loc.T("app.name"));
        }
    }
}
