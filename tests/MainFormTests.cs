/*
 * Checks that the main window's layout direction and the text of every tagged control follow the
 * language set through LocalizationHelper. It also checks that an unknown localization key comes
 * back unchanged, and that ResourceHelper reads an embedded script but throws
 * FileNotFoundException for a name it lacks. The language test walks the whole control tree, not
 * just the top-level controls. It always restores English afterwards, because the language setting
 * outlives the test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WhatsAppClientApp;
using WhatsAppClientApp.Classes.Helpers;
using Xunit;

// Language is process-wide and the stand-ins and Chrome must run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainFormTests
{
    [Theory]
    [InlineData(Language.Arabic, RightToLeft.Yes, "تشغيل في الخلفية (مخفي)")]
    [InlineData(Language.English, RightToLeft.No, "Run in Background (Hidden)")]
    public void MainWindowFollowsTheLanguage(Language language, RightToLeft rightToLeft, string runHeadlessText)
    {
        LocalizationHelper.SetLanguage(language);
        try
        {
            using (var form = new MainForm())
            {
                Assert.Equal(rightToLeft, form.RightToLeft);
                var tagged = All(form.Controls).Where(c => c.Tag != null).ToList();
                Assert.Contains(tagged, c => (string)c.Tag == "RunHeadless" && c.Text == runHeadlessText);
                // A control's Tag is its localization key, so each tagged control must show
                // exactly the text GetLocalizedText returns for that key in the current language.
                Assert.All(tagged, c => Assert.Equal(LocalizationHelper.GetLocalizedText((string)c.Tag), c.Text));
            }
        }
        finally
        {
            LocalizationHelper.SetLanguage(Language.English);
        }
    }

    [Fact]
    public void UnknownKeyFallsBackToItself()
    {
        Assert.Equal("NoSuchKey", LocalizationHelper.GetLocalizedText("NoSuchKey"));
    }

    [Fact]
    public void ResourceHelperReadsEmbeddedResources()
    {
        Assert.Contains("CREATE TABLE MAPostOutBox", ResourceHelper.ReadEmbeddedResource("Install.sql"));
        Assert.Throws<FileNotFoundException>(() => ResourceHelper.ReadEmbeddedResource("Missing.sql"));
    }

    private static IEnumerable<Control> All(Control.ControlCollection controls)
    {
        // Flattens the tree depth first: each control comes before its descendants, so controls
        // nested in containers are checked as well.
        return controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c.Controls)));
    }
}
