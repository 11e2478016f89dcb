/*
 * Runs WizardForm in this process on a Phone folder. Open resets the wizard's static CONFIG as a
 * new process would have it, then builds and shows the form; Apply clicks the Apply button and
 * answers its one message box. Tests then read the saved settings.txt, or load it with Lumos's own
 * CONFIG.doSetup, to check that both programs read the file the same way. Other tests drive
 * LumosWizard.CONFIG and MSG directly, without a form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LumosWizard;
using Xunit;

namespace LumosTests
{
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// The form made by Open, disposed in Dispose so its poll timer stops before the folders
        /// are deleted.
        /// </summary>
        WizardForm form;

        public void Dispose()
        {
            if (form != null) form.Dispose();
            Phone.Clean();
        }

        /// <summary>
        /// Opens the wizard on the folder as its Program does, with CONFIG as a new process has it.
        /// </summary>
        void Open(string folder)
        {
            Reset(folder);
            form = new WizardForm();
            form.Show();
        }

        static void Reset(string folder)
        {
            LumosWizard.CONFIG.AppPath = folder;
            // Cleared so doSetup reads the new folder's file; while it is true, doSetup returns
            // without reading, as SettingsAreParsedAndCheckedOnce shows.
            LumosWizard.CONFIG.alreadySetUp = false;
            // -1 stays below 10 when there is no file, which is the case that opens the
            // Calibration page.
            LumosWizard.CONFIG.VERSION = -1;
            LumosWizard.CONFIG.LANGUAGE = "";
            // Cleared along with LANGUAGE so no value from an earlier test carries over into this
            // folder's setup.
            LumosWizard.CONFIG.MANUAL = null;
        }

        void Apply()
        {
            // Exactly one message is expected, so any warning raised while saving fails the test.
            Assert.Equal(new[] { "The settings were saved." }, Phone.Answer(DialogResult.OK, form.apply.PerformClick));
        }

        [Fact]
        public void TheWizardOpensOnTheSettingsInTheirLanguageOrAsksForCalibration()
        {
            // The language file pairs <Apply> with Anwenden; the single EXCCLS rule becomes the
            // first row.
            string folder = Phone.Folder("settings.txt", "VERSION = 10\nLANGUAGE = DE\nMIN_BACKLIGHT = 3\nEXCCLS: Dialog, 4\n", "Languages/DE.lng", "<Apply>{Anwenden}\n");
            Open(folder);

            Assert.Equal("Anwenden", form.apply.Text);
            Assert.Equal(3, form.minBacklight.Value);
            Assert.Equal("DE", form.language.SelectedItem);
            // The rule shows as type CLS at level 4.
            Assert.Equal(new[] { "Dialog", "CLS", "4" }, new[] { form.entries[0].name.Text, form.entries[0].type.Text, form.entries[0].light.Text });
            // VERSION 10 means no calibration is needed, so the Calibration page is not selected.
            Assert.NotSame(form.calibrationPage, form.pages.SelectedTab);

            form.Dispose();
            // An empty folder has no settings.txt, so VERSION stays -1 and the Calibration page is
            // selected.
            Open(Phone.Folder());
            Assert.Same(form.calibrationPage, form.pages.SelectedTab);
        }

        [Fact]
        public void ApplyWritesSettingsThatLumosRunsBy()
        {
            string folder = Phone.Folder("backlight", "0 10 5 5");
            Open(folder);
            Assert.Equal(8, form.maxBacklight.Value);
            form.minBacklight.Value = 3;
            form.tolerance.Value = 1;
            form.mode.SelectedIndex = 3;
            form.exceptionOnlyActiveWindow.Checked = true;
            // Button.PerformClick does nothing unless the button can be selected, and controls on
            // a hidden tab page cannot, so the Exceptions page must be showing first.
            form.pages.SelectedIndex = 2;
            form.add.PerformClick();
            // Two rows: the first stays blank and the second becomes Camera, type CLS, at level 7.
            form.add.PerformClick();
            form.entries[1].name.Text = "Camera";
            form.entries[1].type.SelectedIndex = 1;
            form.entries[1].light.Value = 7;
            Apply();

            Lumos.CONFIG.AppPath = folder;
            // Lumos's CONFIG is separate from the wizard's, so it is given the same reported range
            // of 0..10.
            Lumos.CONFIG.MIN_REPORTED_BACKLIGHT = 0;
            Lumos.CONFIG.MAX_REPORTED_BACKLIGHT = 10;
            // An empty list means the saved file gave Lumos nothing to warn about.
            Assert.Empty(Phone.Answer(DialogResult.OK, Lumos.CONFIG.doSetup));
            Assert.Equal(new[] { 3, 8, 1, 3, 1 }, new[] { Lumos.CONFIG.MIN_BACKLIGHT, Lumos.CONFIG.MAX_BACKLIGHT, Lumos.CONFIG.BACKLIGHT_TOLERANCE, Lumos.CONFIG.BACKLIGHT_MODE, Lumos.CONFIG.EXCEPTION_ONLY_ACTIVE_WINDOW });
            // The row left without a name is not saved.
            Assert.Empty(Lumos.CONFIG.exceptions);
            Assert.Equal(7, Lumos.CONFIG.exceptions_class["Camera"]);
        }

        [Fact]
        public void CalibrationTakesTheReadingAndSetsTheBacklight()
        {
            string folder = Phone.Folder("light", "150", "backlight", "0 10 5 5", "power", "0 0");
            Open(folder);
            // No settings.txt exists, so the Calibration page is already showing and its buttons
            // respond. The reading of 150 counts as 300 lumens.
            form.takeMinimum.PerformClick();
            File.WriteAllText(folder + "light", "700");
            form.pollSensorAndWindow();
            // The poll shows the new reading of 700 doubled.
            Assert.Equal("1400", form.reading.Text);
            form.takeMaximum.PerformClick();
            form.level.Value = 7;
            // On battery, level 7 is written to both of the last two values.
            Assert.Equal("0 10 7 7", Phone.Read(folder, "backlight"));
            // MANUAL[7] takes 1400 through threshold.ValueChanged, with no Apply needed.
            form.takeThreshold.PerformClick();
            Apply();

            string saved = File.ReadAllText(folder + "settings.txt");
            Assert.Contains("MIN_BL_LUMENS = 300\n", saved);
            Assert.Contains("MAX_BL_LUMENS = 1400\n", saved);
            Assert.Contains("MANUAL7 = 1400\n", saved);
        }

        [Fact]
        public void RulesAreLoadedAddedFromTheWindowListAndSaved()
        {
            // The windows file gives Messaging as the active title.
            string folder = Phone.Folder("settings.txt", "VERSION = 10\nEXCCLS: Dialog, 4\nEXCCLP: Clp, 2\n", "windows", "Cls|Messaging\n");
            Open(folder);
            form.pollSensorAndWindow();
            form.pollSensorAndWindow();
            // Two polls, one entry: the second sight of the same title is skipped.
            Assert.Equal(new object[] { "Messaging" }, new List<object>(form.windows.Items.Cast<object>()).ToArray());
            form.pages.SelectedIndex = 2;
            form.windows.SelectedIndex = 0;
            form.addWindow.PerformClick();
            // The row is index 2 because the two loaded rules come first.
            form.entries[2].light.Value = 9;
            Apply();

            string saved = File.ReadAllText(folder + "settings.txt");
            // Rules are saved as "type: name , level", in PRG, CLS, CLP order.
            Assert.Contains("EXCPRG: Messaging , 9\nEXCCLS: Dialog , 4\nEXCCLP: Clp , 2\n", saved);
        }

        [Fact]
        public void SettingsAreParsedAndCheckedOnce()
        {
            // A line set twice keeps its last value, so USE_ON_AC_POWER is 5. The duplicate Notes
            // rule is removed, Mail has no valid level, and the commented-out rule is ignored.
            string folder = Phone.Folder("settings.txt", "EXTRA_POLLS_BEFORE_SET = -3\nMIN_BL_LUMENS = 50\nMAX_BL_LUMENS = 50\nUSE_ON_AC_POWER = 0\nUSE_ON_AC_POWER = 5\nEXCPRG: Notes, 3\nEXCPRG: Notes, 4\nEXCPRG: Mail, loud\n// EXCPRG: Hidden, 1\n");
            List<string> messages = Phone.Answer(DialogResult.OK, delegate
            {
                Reset(folder);
                LumosWizard.CONFIG.doSetup();
            });

            Assert.Equal(new[] {
                "List of per-application settings contains duplicate entries, second copy removed!",
                "Brigtness level for application Mail is invalid, discarting rule.",
                "Your MIN_BL_LUMENS and MAX_BL_LUMENS settings must not be equal, reverting to default. Please start LumosWizard and apply to automatically fix this problem.",
                "Your EXTRA_POLLS_BEFORE_SET settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.",
                "Your USE_ON_AC_POWER settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem." }, messages.ToArray());
            // The first Notes rule, level 3, is the one kept.
            Assert.Equal(new Dictionary<string, int> { { "Notes", 3 } }, LumosWizard.CONFIG.exceptions);
            // Equal lumen limits fall back to 0 and 700, -3 polls to 0, and the USE_ON_AC_POWER of
            // 5 to 1.
            Assert.Equal(new[] { 0, 0, 700, 1 }, new[] { LumosWizard.CONFIG.EXTRA_POLLS_BEFORE_SET, LumosWizard.CONFIG.MIN_BL_LUMENS, LumosWizard.CONFIG.MAX_BL_LUMENS, LumosWizard.CONFIG.USE_ON_AC_POWER });

            // Set up already: the file is not read again.
            File.WriteAllText(folder + "settings.txt", "USE_ON_AC_POWER = 0\n");
            // No Answer is needed: with alreadySetUp true, no file is read and no message is
            // shown.
            LumosWizard.CONFIG.doSetup();
            Assert.Equal(1, LumosWizard.CONFIG.USE_ON_AC_POWER);
        }

        [Fact]
        public void SavingClampsValuesOutsideTheirRanges()
        {
            string folder = Phone.Folder();
            Reset(folder);
            LumosWizard.CONFIG.doSetup();
            LumosWizard.CONFIG.MIN_REPORTED_BACKLIGHT = 0;
            LumosWizard.CONFIG.MAX_REPORTED_BACKLIGHT = 10;
            LumosWizard.CONFIG.MIN_BACKLIGHT = 2;
            LumosWizard.CONFIG.MAX_BACKLIGHT = 8;
            LumosWizard.CONFIG.BACKLIGHT_TOLERANCE = 6;
            LumosWizard.CONFIG.MAX_BL_LUMENS = 1000;
            LumosWizard.CONFIG.DIM_TO_MINIMUM_BELOW = 1000;
            LumosWizard.CONFIG.POLLING_INTERVAL = 0;
            LumosWizard.CONFIG.saveChanges();
            // A tolerance of 6 over the range 2..8 is reset to 0, a dim limit equal to
            // MAX_BL_LUMENS 1000 is reset to 0, and an interval of 0 becomes 1250.
            Assert.Equal(new[] { 0, 0, 1250 }, new[] { LumosWizard.CONFIG.BACKLIGHT_TOLERANCE, LumosWizard.CONFIG.DIM_TO_MINIMUM_BELOW, LumosWizard.CONFIG.POLLING_INTERVAL });

            LumosWizard.CONFIG.BACKLIGHT_TOLERANCE = 5;
            LumosWizard.CONFIG.MAX_BACKLIGHT = 15;
            LumosWizard.CONFIG.MIN_BACKLIGHT = -1;
            LumosWizard.CONFIG.saveChanges();
            string saved = File.ReadAllText(folder + "settings.txt");
            // Out-of-range backlight limits are clamped to the reported range of 0..10, and over
            // that wider range a tolerance of 5 is kept.
            Assert.Contains("MIN_BACKLIGHT = 0\nMAX_BACKLIGHT = 10\n", saved);
            Assert.Contains("BACKLIGHT_TOLERANCE = 5\n", saved);
        }

        [Fact]
        public void LanguageFilesPairKeysWithValuesInOrder()
        {
            // Keys in angle brackets pair with values in braces, in order. The comment line is
            // skipped, &lt; and &gt; are decoded, and &cmnt; becomes //.
            string folder = Phone.Folder("Languages/XX.lng", "// a comment {ignored}\n<Apply>{Use &lt;now&gt;}\n<Two\nlines>{Zwei &cmnt; Zeilen}\n");
            LumosWizard.CONFIG.AppPath = folder;

            MSG.load("XX");
            Assert.Equal("Use <now>", MSG.go("Apply"));
            // The key broken over two lines is joined without a space, giving Twolines.
            Assert.Equal("Zwei // Zeilen", MSG.go("Twolines"));
            Assert.Equal(new[] { "XX" }, MSG.getLanguageList().ToArray());

            // A missing language file shows this message; loading EN afterwards brings back the
            // built-in texts, in which a key is its own text.
            Assert.Equal(new[] { "The Lumos language file could not be loaded. Reverting to built-in langiage." }, Phone.Answer(DialogResult.OK, () => MSG.load("YY")));
            MSG.load("EN");
            Assert.Equal("Apply", MSG.go("Apply"));
        }
    }
}
