/*
 * Holds the program's settings as static fields with built-in defaults and loads them from
 * settings.txt in AppPath. doSetup reads the file line by line through parseLine, which stores
 * key=value text in a private dictionary and hands window rules to parseExcProg. Only after the
 * whole file is read are known keys parsed into the fields and range-checked, each falling back to
 * a default with a message box. The MANUAL lumen table is sized from the reported backlight
 * limits, so BacklightSetup must set those before doSetup runs.
 */
namespace Lumos
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;

    internal class CONFIG
    {
        /// <summary>
        /// Selects the curve in clsMain.calculateBrightness: 0 linear, 1 squared, 2 square root, 3
        /// the MANUAL table; any other value yields -1.
        /// </summary>
        public static int BACKLIGHT_MODE = 2;
        /// <summary>
        /// 0 turns the tolerance check in setBrightness off; a positive value is the largest level
        /// change that is not written.
        /// </summary>
        public static int BACKLIGHT_TOLERANCE = 0;
        /// <summary>
        /// Averages below this give -1, which capBrightness turns into the hardware minimum; with 0
        /// only negative averages qualify.
        /// </summary>
        public static int DIM_TO_MINIMUM_BELOW = 0;
        /// <summary>
        /// -1 means no exception is active; any other value overrides the computed level for one
        /// setBrightness call.
        /// </summary>
        public static int EXCEPTION_BACKLIGHT = -1;
        /// <summary>
        /// 1 matches only program rules against the foreground window title; 0 looks for every rule
        /// kind among all windows.
        /// </summary>
        public static int EXCEPTION_ONLY_ACTIVE_WINDOW = 0;
        /// <summary>
        /// Samples taken between brightness updates; with 1, every second sample sets the
        /// backlight.
        /// </summary>
        public static int EXTRA_POLLS_BEFORE_SET = 1;
        /// <summary>
        /// Keyed by window title (EXCPRG lines), window class (EXCCLS) and one string used as both
        /// class and title (EXCCLP); the values are forced levels.
        /// </summary>
        public static Dictionary<string, int> exceptions;
        public static Dictionary<string, int> exceptions_class;
        public static Dictionary<string, int> exceptions_progclass;
        public static string AppPath;
        /// <summary>
        /// Lumen thresholds indexed by level minus MIN_REPORTED_BACKLIGHT, so a reported range of 0
        /// to 10 gives 11 entries.
        /// </summary>
        public static int[] MANUAL;
        public static int MAX_BACKLIGHT = 8;
        /// <summary>
        /// Together with MIN_BL_LUMENS this is the sensor span that calculateBrightness scales
        /// averages against.
        /// </summary>
        public static int MAX_BL_LUMENS = 1444;
        public static int MAX_REPORTED_BACKLIGHT;
        public static int MIN_BACKLIGHT = 2;
        public static int MIN_BL_LUMENS = 0;
        public static int MIN_REPORTED_BACKLIGHT;
        /// <summary>
        /// Milliseconds between polls.
        /// </summary>
        public static int POLLING_INTERVAL = 1250;
        public static int USE_ON_AC_POWER = 1;
        /// <summary>
        /// Raw text of key=value lines, kept until doSetup parses each known key.
        /// </summary>
        private static Dictionary<string, string> settings;
        public static int VERSION = -1;

        public static void doSetup()
        {
            settings = new Dictionary<string, string>();
            exceptions = new Dictionary<string, int>();
            exceptions_class = new Dictionary<string, int>();
            exceptions_progclass = new Dictionary<string, int>();
            // Declared outside the try so the finally block can close it even when reading fails
            // partway.
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(AppPath + "settings.txt");
                string line = "";
                while ((line = reader.ReadLine()) != null)
                {
                    parseLine(line);
                }
            }
            catch (FileNotFoundException)
            {
                // Without a file the wizard is started to create one and this thread is aborted,
                // so setup goes no further.
                MessageBox.Show("No configuration file found.", "Lumos");
                System.Diagnostics.Process.Start(AppPath + "LumosWizard.exe", "");
                Application.Exit();
                Thread.CurrentThread.Abort();
            }
            catch (IOException)
            {
                MessageBox.Show("The Lumos configuration file is already open in another program, please close your Pocket Word and try again ;)", "Closing");
                Application.Exit();
                Thread.CurrentThread.Abort();
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            // A file with no key=value lines skips all parsing and checks, leaving the defaults
            // and the zeroed MANUAL from resetManual.
            if (settings.Count > 0)
            {
                try
                {
                    // Each key is parsed in its own try block, so one bad value only affects that
                    // setting; the message shows the default because a failed int.Parse leaves the
                    // field unchanged.
                    if (settings.ContainsKey("VERSION"))
                    {
                        VERSION = int.Parse(settings["VERSION"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in VERSION, you will be probably asked to recalibrate Lumos!");
                }
                try
                {
                    if (settings.ContainsKey("USE_ON_AC_POWER"))
                    {
                        USE_ON_AC_POWER = int.Parse(settings["USE_ON_AC_POWER"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in USE_ON_AC_POWER, using default '" + USE_ON_AC_POWER.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("MAX_BL_LUMENS"))
                    {
                        MAX_BL_LUMENS = int.Parse(settings["MAX_BL_LUMENS"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in MAX_BL_LUMENS, using default '" + MAX_BL_LUMENS.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("MIN_BL_LUMENS"))
                    {
                        MIN_BL_LUMENS = int.Parse(settings["MIN_BL_LUMENS"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in MIN_BL_LUMENS, using default '" + MIN_BL_LUMENS.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("MAX_BACKLIGHT"))
                    {
                        MAX_BACKLIGHT = int.Parse(settings["MAX_BACKLIGHT"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in MAX_BACKLIGHT, using default '" + MAX_BACKLIGHT.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("MIN_BACKLIGHT"))
                    {
                        MIN_BACKLIGHT = int.Parse(settings["MIN_BACKLIGHT"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in MIN_BACKLIGHT, using default '" + MIN_BACKLIGHT.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("POLLING_INTERVAL"))
                    {
                        POLLING_INTERVAL = int.Parse(settings["POLLING_INTERVAL"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in POLLING_INTERVAL, using default '" + POLLING_INTERVAL.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("EXTRA_POLLS_BEFORE_SET"))
                    {
                        EXTRA_POLLS_BEFORE_SET = int.Parse(settings["EXTRA_POLLS_BEFORE_SET"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in EXTRA_POLLS_BEFORE_SET, using default '" + EXTRA_POLLS_BEFORE_SET.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("BACKLIGHT_TOLERANCE"))
                    {
                        BACKLIGHT_TOLERANCE = int.Parse(settings["BACKLIGHT_TOLERANCE"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in BACKLIGHT_TOLERANCE, using default '" + BACKLIGHT_TOLERANCE.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("DIM_TO_MINIMUM_BELOW"))
                    {
                        DIM_TO_MINIMUM_BELOW = int.Parse(settings["DIM_TO_MINIMUM_BELOW"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in DIM_TO_MINIMUM_BELOW, using default '" + DIM_TO_MINIMUM_BELOW.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("EXCEPTION_ONLY_ACTIVE_WINDOW"))
                    {
                        EXCEPTION_ONLY_ACTIVE_WINDOW = int.Parse(settings["EXCEPTION_ONLY_ACTIVE_WINDOW"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in EXCEPTION_ONLY_ACTIVE_WINDOW, using default '" + EXCEPTION_ONLY_ACTIVE_WINDOW.ToString() + "'!");
                }
                try
                {
                    if (settings.ContainsKey("BACKLIGHT_MODE"))
                    {
                        BACKLIGHT_MODE = int.Parse(settings["BACKLIGHT_MODE"]);
                    }
                }
                catch
                {
                    MessageBox.Show("Syntax error in BACKLIGHT_MODE, using default '" + BACKLIGHT_MODE.ToString() + "'(LINEAR)!");
                }
                // The backlight caps are checked first, since MANUAL is clamped by them.
                if (MIN_BACKLIGHT > MAX_BACKLIGHT)
                {
                    MessageBox.Show("Your MIN_BACKLIGHT and MAX_BACKLIGHT settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    MIN_BACKLIGHT = 2;
                    MAX_BACKLIGHT = 8;
                }
                if (MIN_BACKLIGHT == MAX_BACKLIGHT)
                {
                    MessageBox.Show("Your MIN_BACKLIGHT and MAX_BACKLIGHT settings must not be equal, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    MIN_BACKLIGHT = 2;
                    MAX_BACKLIGHT = 8;
                }
                // Replaces the table built by resetManual; MANUALn keys outside the hardware range
                // are never read.
                MANUAL = new int[MAX_REPORTED_BACKLIGHT - MIN_REPORTED_BACKLIGHT + 1];
                try
                {
                    for (int i = MIN_REPORTED_BACKLIGHT; i < MAX_REPORTED_BACKLIGHT + 1; i++)
                    {
                        if (settings.ContainsKey("MANUAL" + i.ToString()))
                        {
                            MANUAL[i - MIN_REPORTED_BACKLIGHT] = int.Parse(settings["MANUAL" + i.ToString()]);
                        }
                        // Levels below MIN_BACKLIGHT or above MAX_BACKLIGHT are pinned to the
                        // lumen bounds whatever the file says; with caps 2 and 8, MANUAL1 becomes
                        // MIN_BL_LUMENS and MANUAL9 becomes MAX_BL_LUMENS.
                        if (i < MIN_BACKLIGHT)
                        {
                            MANUAL[i - MIN_REPORTED_BACKLIGHT] = MIN_BL_LUMENS;
                        }
                        if (i > MAX_BACKLIGHT)
                        {
                            MANUAL[i - MIN_REPORTED_BACKLIGHT] = MAX_BL_LUMENS;
                        }
                    }
                }
                catch
                {
                    // A bad MANUALn ends the loop with the later entries left at zero, so the
                    // linear curve is used instead.
                    MessageBox.Show("Syntax error in MANUALx, switching to default LINEAR BL control!");
                    BACKLIGHT_MODE = 0;
                }
                // The lumen checks below run after MANUAL was built, so MANUAL keeps the lumen
                // limits as read.
                if (MIN_BL_LUMENS > MAX_BL_LUMENS)
                {
                    MessageBox.Show("Your MIN_BL_LUMENS and MAX_BL_LUMENS settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    MIN_BL_LUMENS = 0;
                    MAX_BL_LUMENS = 700;
                }
                if (MIN_BL_LUMENS == MAX_BL_LUMENS)
                {
                    MessageBox.Show("Your MIN_BL_LUMENS and MAX_BL_LUMENS settings must not be equal, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    MIN_BL_LUMENS = 0;
                    MAX_BL_LUMENS = 700;
                }
                // The sensor span must give at least one lumen per level, which keeps the integer
                // lumens-per-level step of the linear curve at 1 or more; lumens 0 to 5 against
                // levels 0 to 10 gives 5 < 10 and resets to 0 to 700.
                if (MAX_BL_LUMENS - MIN_BL_LUMENS < MAX_REPORTED_BACKLIGHT - MIN_REPORTED_BACKLIGHT)
                {
                    MessageBox.Show("Logical error - Range of sensor must be same or larger than range of backlight supported by device. MAX_BL_LUMENS - MIN_BL_LUMENS > MAX_REPORTED_BACKLIGHT - MIN_REPORTED_BACKLIGHT. Please recalibrate your sensor, reverting to defaults.");
                    MIN_BL_LUMENS = 0;
                    MAX_BL_LUMENS = 700;
                }
                if (POLLING_INTERVAL < 1)
                {
                    MessageBox.Show("Your POLLING_INTERVAL settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    POLLING_INTERVAL = 1250;
                }
                // The interval is clamped to the range 1 to 6000 milliseconds.
                if (POLLING_INTERVAL > 6000)
                {
                    MessageBox.Show("Sorry but maximum POLLING_INTERVAL is 6 seconds (6000) in order to be able to manage the service properly.");
                    POLLING_INTERVAL = 6000;
                }
                if (EXTRA_POLLS_BEFORE_SET < 0)
                {
                    MessageBox.Show("Your EXTRA_POLLS_BEFORE_SET settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    EXTRA_POLLS_BEFORE_SET = 1;
                }
                if (BACKLIGHT_TOLERANCE < 0)
                {
                    MessageBox.Show("Your BACKLIGHT_TOLERANCE settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    BACKLIGHT_TOLERANCE = 0;
                }
                // Both flags accept only 0 or 1; any other value is reset with a message.
                if (USE_ON_AC_POWER != 0 && USE_ON_AC_POWER != 1)
                {
                    MessageBox.Show("Your USE_ON_AC_POWER settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    USE_ON_AC_POWER = 1;
                }
                if (EXCEPTION_ONLY_ACTIVE_WINDOW != 0 && EXCEPTION_ONLY_ACTIVE_WINDOW != 1)
                {
                    MessageBox.Show("Your EXCEPTION_ONLY_ACTIVE_WINDOW settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    EXCEPTION_ONLY_ACTIVE_WINDOW = 0;
                }
            }
        }

        /// <summary>
        /// Expects "TAG: name, level". The name is the text between the first colon and the first
        /// comma, and the level is the rest. A duplicate name is ignored.
        /// </summary>
        private static void parseExcProg(string line)
        {
            line = line.Trim();
            int index = line.IndexOf(":");
            // Parts are cut by position: "EXCPRG: Notes, 3" gives the name "Notes" and the level
            // 3. parseLine calls this only when the line holds both ':' and ','.
            string rightSide = line.Substring(index + 1, line.Length - index - 1);
            rightSide = rightSide.Trim();
            index = rightSide.IndexOf(",");
            string progName = rightSide.Substring(0, index);
            progName = progName.Trim();
            rightSide = rightSide.Substring(index + 1, rightSide.Length - index - 1);
            rightSide = rightSide.Trim();
            int bright = 0;
            try
            {
                bright = int.Parse(rightSide);
            }
            catch
            {
                MessageBox.Show("Brigtness level for application " + progName + " is invalid, discarting rule.");
                return;
            }
            try
            {
                // The tag is searched in the whole line in the order EXCPRG, EXCCLS, EXCCLP, and
                // the first one present picks the dictionary.
                if (line.Contains("EXCPRG"))
                {
                    exceptions.Add(progName, bright);
                }
                else if (line.Contains("EXCCLS"))
                {
                    exceptions_class.Add(progName, bright);
                }
                else if (line.Contains("EXCCLP"))
                {
                    exceptions_progclass.Add(progName, bright);
                }
            }
            catch (ArgumentException)
            {
                // A repeated name keeps its first level, as LumosWizard does.
            }
        }

        /// <summary>
        /// A line holding "//" anywhere is ignored entirely. Otherwise key=value lines go into
        /// settings, where a repeated key keeps its last value. EXCPRG, EXCCLS and EXCCLP lines are
        /// rules.
        /// </summary>
        private static void parseLine(string line)
        {
            if (!line.Contains("//") && line.Contains("=") && !line.Contains("EXCPRG") && !line.Contains("EXCCLS") && !line.Contains("EXCCLP"))
            {
                line = line.Trim();
                // The key ends at the first '=', so a value may itself contain '='.
                int index = line.IndexOf("=");
                string key = line.Substring(0, index);
                key = key.Trim();
                line = line.Substring(index + 1, line.Length - index - 1);
                line = line.Trim();
                settings[key] = line;
            }
            else if (line.Contains("EXCPRG") || line.Contains("EXCCLS") || line.Contains("EXCCLP"))
            {
                if (line.Contains(":") && line.Contains(",") && !line.Contains("//"))
                {
                    parseExcProg(line);
                }
            }
        }

        /// <summary>
        /// Builds a zeroed MANUAL sized to the hardware range only when none exists, so the table
        /// has a valid length before doSetup runs, and a later call keeps a loaded table.
        /// </summary>
        public static void resetManual()
        {
            if (MANUAL == null)
            {
                MANUAL = new int[MAX_REPORTED_BACKLIGHT - MIN_REPORTED_BACKLIGHT + 1];
                for (int i = MIN_REPORTED_BACKLIGHT; i < MAX_REPORTED_BACKLIGHT + 1; i++)
                {
                    MANUAL[i - MIN_REPORTED_BACKLIGHT] = 0;
                }
            }
        }
    }
}
