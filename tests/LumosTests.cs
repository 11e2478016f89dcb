/*
 * Tests Lumos in two ways: as a separate mono process in a Phone folder, and in this process
 * through CONFIG, clsExceptions, BacklightSetup and clsMain. The folder's files light, backlight,
 * power and windows give each program its sensor, backlight, power and window state, and the tests
 * read backlight to see what was set. The registry value Signal, which holds the process id of the
 * running Lumos, tells when a started copy is up. CONFIG is static and shared, so the constructor
 * sets the values each test relies on. Dispose ends every process that was started before
 * Phone.Clean deletes the folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Lumos;
using Microsoft.WindowsMobile.Status;
using Xunit;

namespace LumosTests
{
    public class LumosTests : IDisposable
    {
        // Linear, polled every 50 ms and set on every poll, over the whole 0..10 range.
        const string Settings = "VERSION = 10\nBACKLIGHT_MODE = 0\nPOLLING_INTERVAL = 50\nEXTRA_POLLS_BEFORE_SET = 0\nMIN_BACKLIGHT = 1\nMAX_BACKLIGHT = 10\n";
        /// <summary>
        /// Every process a test starts, including ones found rather than launched, so Dispose can
        /// end it.
        /// </summary>
        readonly List<Process> started = new List<Process>();
        readonly RegistryState signal = new RegistryState(@"HKEY_CURRENT_USER\Software\HTC", "Signal");

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Fields it
        /// does not set, such as USE_ON_AC_POWER and EXCEPTION_ONLY_ACTIVE_WINDOW, have to be
        /// restored by the test that changes them.
        /// </summary>
        public LumosTests()
        {
            CONFIG.MIN_REPORTED_BACKLIGHT = 0;
            CONFIG.MAX_REPORTED_BACKLIGHT = 10;
            CONFIG.MIN_BL_LUMENS = 0;
            CONFIG.MAX_BL_LUMENS = 1444;
            CONFIG.MIN_BACKLIGHT = 2;
            CONFIG.MAX_BACKLIGHT = 8;
            CONFIG.DIM_TO_MINIMUM_BELOW = 0;
            CONFIG.BACKLIGHT_TOLERANCE = 0;
            CONFIG.EXCEPTION_BACKLIGHT = -1;
        }

        public void Dispose()
        {
            // Any process still running is killed and waited for, because Phone.Clean deletes
            // folders that these programs run from.
            foreach (Process process in started)
            {
                if (!process.HasExited) process.Kill();
                process.WaitForExit();
            }
            Phone.Clean();
        }

        Process StartLumos(string folder)
        {
            Process lumos = Phone.Run(folder, "Lumos.exe");
            started.Add(lumos);
            // Lumos counts as started once Signal holds its process id; until then, a test's next
            // step could meet an earlier copy or none at all.
            Assert.True(Phone.WaitFor(() => Convert.ToString(signal.CurrentValue) == lumos.Id.ToString()));
            return lumos;
        }

        static int Brightness(int lumens)
        {
            // GetUninitializedObject makes a clsMain without running its constructor, so only the
            // private calculateBrightness is exercised, through reflection, on the current static
            // CONFIG.
            object main = FormatterServices.GetUninitializedObject(typeof(clsMain));
            return (int)typeof(clsMain).GetMethod("calculateBrightness", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, new object[] { lumens });
        }

        [Fact]
        public void ASecondCopyAsksAndStopsTheFirstOnlyOnYes()
        {
            string folder = Phone.Folder("settings.txt", Settings, "light", "100");
            Process first = StartLumos(folder);
            MethodInfo main = typeof(Lumos.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

            // The second copy runs in this process through Main. Answering No must leave the first
            // copy running, which the 500 ms wait checks.
            Assert.Equal(new[] { "Do you want to disable Lumos?" }, Phone.Answer(DialogResult.No, () => main.Invoke(null, null)));
            Assert.False(first.WaitForExit(500));
            Phone.Answer(DialogResult.Yes, () => main.Invoke(null, null));
            Assert.True(first.WaitForExit(5000));
        }

        [Fact]
        public void SettingsAreReadAndABadValueKeepsItsDefault()
        {
            // The commented-out interval is ignored, "soon" is rejected, and the EXCCLS rule with
            // level "high" is dropped while the EXCPRG rule is kept.
            string folder = Phone.Folder("settings.txt", "// POLLING_INTERVAL = 10\nPOLLING_INTERVAL = soon\nMIN_BACKLIGHT = 3\nEXCPRG: Camera, 9\nEXCCLS: Box, high\n");
            CONFIG.AppPath = folder;
            // Set before parsing, so the test can show that a bad value keeps whatever CONFIG held
            // before: 1250.
            CONFIG.POLLING_INTERVAL = 1250;

            List<string> messages = Phone.Answer(DialogResult.OK, CONFIG.doSetup);

            // The rule message comes before the syntax message, in this exact wording.
            Assert.Equal(new[] { "Brigtness level for application Box is invalid, discarting rule.", "Syntax error in POLLING_INTERVAL, using default '1250'!" }, messages.ToArray());
            Assert.Equal(1250, CONFIG.POLLING_INTERVAL);
            Assert.Equal(3, CONFIG.MIN_BACKLIGHT);
            Assert.Equal(9, CONFIG.exceptions["Camera"]);
            Assert.Empty(CONFIG.exceptions_class);
        }

        [Fact]
        public void AMissingSettingsFileStartsTheWizard()
        {
            string folder = Phone.Folder();
            CONFIG.AppPath = folder;

            List<string> messages = Phone.Answer(DialogResult.OK, delegate
            {
                try
                {
                    CONFIG.doSetup();
                }
                catch (ThreadAbortException)
                {
                    // doSetup ends by aborting the thread once it has started the wizard.
                    // ResetAbort cancels that, so the test can carry on and check for the new
                    // process.
                    Thread.ResetAbort();
                }
            });

            Assert.Equal(new[] { "No configuration file found." }, messages);
            Process wizard = null;
            Assert.True(Phone.WaitFor(() => (wizard = Phone.Find(folder + "LumosWizard.exe")) != null));
            // Added so that Dispose ends the wizard that doSetup launched.
            started.Add(wizard);
        }

        [Fact]
        public void SettingsThatMakeNoSenseRevertToDefaults()
        {
            string folder = Phone.Folder("settings.txt", "MIN_BACKLIGHT = 9\nMAX_BACKLIGHT = 4\nMAX_BL_LUMENS = 5\nPOLLING_INTERVAL = 9000\nBACKLIGHT_MODE = 3\nMANUAL4 = x\n");
            CONFIG.AppPath = folder;

            List<string> messages = Phone.Answer(DialogResult.OK, CONFIG.doSetup);

            // One message is expected for each of the four bad values.
            Assert.Equal(4, messages.Count);
            Assert.StartsWith("Syntax error in MANUALx", messages[1]);
            Assert.Equal(0, CONFIG.BACKLIGHT_MODE);
            // MIN_BACKLIGHT 9 above MAX_BACKLIGHT 4 sends both back to 2 and 8.
            Assert.Equal(new[] { 2, 8 }, new[] { CONFIG.MIN_BACKLIGHT, CONFIG.MAX_BACKLIGHT });
            // MAX_BL_LUMENS 5 becomes 700, not the 1444 the constructor set, so this default does
            // not depend on the value held before.
            Assert.Equal(new[] { 0, 700 }, new[] { CONFIG.MIN_BL_LUMENS, CONFIG.MAX_BL_LUMENS });
            // 9000 ms ends at 6000, the same upper bound as the wizard's interval input.
            Assert.Equal(6000, CONFIG.POLLING_INTERVAL);
        }

        [Fact]
        public void LumosSetsTheBacklightFromTheSensorUntilTheScreenIsOff()
        {
            // On battery (power 0 0), Lumos writes the third value of backlight.
            string folder = Phone.Folder("settings.txt", Settings, "light", "300", "backlight", "0 10 5 5", "power", "0 0");
            StartLumos(folder);
            // 600 lumens over steps of 1444 / 10 = 144 is level 4, on battery.
            Assert.True(Phone.WaitFor(() => Phone.Read(folder, "backlight") == "0 10 4 5"));

            // With power at 1 0, the reading of 500 counts as 1000 lumens: 1000 / 144 is 6.9, so
            // level 6 goes into the fourth value and the third stays 4.
            File.WriteAllText(folder + "power", "1 0");
            File.WriteAllText(folder + "light", "500");
            Assert.True(Phone.WaitFor(() => Phone.Read(folder, "backlight") == "0 10 4 6"));

            // With power at 1 4, a reading of 100 (200 lumens) changes nothing within a second.
            File.WriteAllText(folder + "power", "1 4");
            File.WriteAllText(folder + "light", "100");
            Thread.Sleep(1000);
            Assert.Equal("0 10 4 6", Phone.Read(folder, "backlight"));
        }

        [Theory]
        [InlineData(0, 720, 5)]
        [InlineData(1, 722, 2)]
        [InlineData(2, 722, 7)]
        [InlineData(9, 722, -1)]
        [InlineData(2, 99, -1)]
        public void BrightnessFollowsTheModeAboveTheDimLimit(int mode, int lumens, int level)
        {
            CONFIG.BACKLIGHT_MODE = mode;
            CONFIG.DIM_TO_MINIMUM_BELOW = 100;

            Assert.Equal(level, Brightness(lumens));
        }

        [Fact]
        public void ManualModeFindsTheBandBetweenTheCaps()
        {
            CONFIG.BACKLIGHT_MODE = 3;
            // The level Lumos picks is the one whose band between neighbouring entries holds the
            // reading: 50 gives 3, 250 gives 4, and 800 gives 9, below the 1444 cap.
            CONFIG.MANUAL = new[] { 0, 0, 100, 200, 300, 400, 500, 600, 700, 1444, 1444 };

            Assert.Equal(3, Brightness(50));
            Assert.Equal(4, Brightness(250));
            Assert.Equal(9, Brightness(800));
        }

        [Fact]
        public void TheBacklightIsCappedAndHeldWithinTheTolerance()
        {
            string folder = Phone.Folder("backlight", "0 10 5 5", "power", "0 0");
            BacklightSetup backlight = new BacklightSetup();
            CONFIG.BACKLIGHT_TOLERANCE = 2;

            // With the tolerance at 2, 6 lies within 2 of the current 5, so nothing is written.
            backlight.setBrightness(6);
            Assert.Equal("0 10 5 5", Phone.Read(folder, "backlight"));
            backlight.setBrightness(12);
            // 12 is capped to MAX_BACKLIGHT 8, which the constructor set.
            Assert.Equal("0 10 8 5", Phone.Read(folder, "backlight"));
            backlight.setBrightness(-1);
            // -1 is written as 0.
            Assert.Equal("0 10 0 5", Phone.Read(folder, "backlight"));

            // On mains with USE_ON_AC_POWER 0 nothing is written.
            File.WriteAllText(folder + "power", "1 0");
            CONFIG.USE_ON_AC_POWER = 0;
            backlight.setBrightness(7);
            Assert.Equal("0 10 0 5", Phone.Read(folder, "backlight"));
            // Restored because the constructor does not reset it and CONFIG outlives this test.
            CONFIG.USE_ON_AC_POWER = 1;
        }

        [Fact]
        public void AWindowRuleSetsItsLevelInstead()
        {
            // Each line of windows is class|title; the first line, Messaging, is the foreground
            // window.
            string folder = Phone.Folder("windows", "Dialog|Messaging\nCamClass|Camera\nClp|Clp\n", "backlight", "0 10 5 5", "power", "0 0");
            BacklightSetup backlight = new BacklightSetup();
            CONFIG.EXCEPTION_ONLY_ACTIVE_WINDOW = 0;
            CONFIG.exceptions = new Dictionary<string, int> { { "Notes", 3 }, { "Camera", 10 } };
            CONFIG.exceptions_class = new Dictionary<string, int> { { "CamClass", 6 } };
            CONFIG.exceptions_progclass = new Dictionary<string, int> { { "Clp", 4 } };

            clsExceptions.checkExceptionBrightness();
            backlight.setBrightness(5);
            // The Camera rule's 10 replaces the requested 5 and, unlike a normal level, is not
            // capped at MAX_BACKLIGHT 8.
            Assert.Equal("0 10 10 5", Phone.Read(folder, "backlight"));

            CONFIG.exceptions.Remove("Camera");
            clsExceptions.checkExceptionBrightness();
            // The removals show the order: a program rule beats a class rule, and a class rule
            // beats an EXCCLP rule. With none left, -1 means no rule applies.
            Assert.Equal(6, CONFIG.EXCEPTION_BACKLIGHT);
            CONFIG.exceptions_class.Remove("CamClass");
            clsExceptions.checkExceptionBrightness();
            Assert.Equal(4, CONFIG.EXCEPTION_BACKLIGHT);
            CONFIG.exceptions_progclass.Remove("Clp");
            clsExceptions.checkExceptionBrightness();
            Assert.Equal(-1, CONFIG.EXCEPTION_BACKLIGHT);

            // Only the foreground title counts, matched as a part of it.
            CONFIG.EXCEPTION_ONLY_ACTIVE_WINDOW = 1;
            CONFIG.exceptions = new Dictionary<string, int> { { "Camera", 10 }, { "Mess", 2 } };
            clsExceptions.checkExceptionBrightness();
            // Camera is listed but not in the foreground, so only Mess, part of the title
            // Messaging, applies, giving 2.
            Assert.Equal(2, CONFIG.EXCEPTION_BACKLIGHT);
            // Restored for later tests, since CONFIG is shared and the constructor does not set
            // it.
            CONFIG.EXCEPTION_ONLY_ACTIVE_WINDOW = 0;
        }

        [Fact]
        public void TheStarterStopsLumosWaitsInTheDarkAndStartsItAgain()
        {
            string folder = Phone.Folder("settings.txt", Settings, "light", "0");
            Process first = StartLumos(folder);
            Stopwatch watch = Stopwatch.StartNew();
            Process starter = Phone.Run(folder, "LumosStarter.exe");
            started.Add(starter);

            // The starter stops the running Lumos first; its dark reading of 0 then makes it wait.
            Assert.True(first.WaitForExit(5000));
            Thread.Sleep(2000);
            // The light comes back two seconds in, so a second dark reading would add another
            // 15-second wait and fail the range below.
            File.WriteAllText(folder + "light", "100");
            Assert.True(starter.WaitForExit(40000));
            // One dark reading: one wait of 15 s, not two.
            Assert.InRange(watch.ElapsedMilliseconds, 15000, 29000);
            Process second = null;
            // The restarted Lumos is found by its command line, then added so Dispose ends it.
            Assert.True(Phone.WaitFor(() => (second = Phone.Find(folder + "Lumos.exe")) != null));
            started.Add(second);
        }
    }
}
