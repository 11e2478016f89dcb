/*
 * Holds the Lumos settings as static fields and moves them between those fields and settings.txt
 * under AppPath. doSetup runs once. It reads the file line by line through parseLine, which stores
 * key = value pairs in a private dictionary and passes EXCPRG, EXCCLS and EXCCLP lines to
 * parseExcProg for the three exception tables. doSetup then converts each known key, resets
 * inconsistent values and loads the language through MSG. saveChanges goes the other way: it runs
 * consistencyCheck, then writes every field and exception back in the same text layout that
 * parseLine reads. All of this state is static and shared by the whole program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace LumosWizard
{
    class CONFIG
    {
        /***SETTINGS***/
        public static int VERSION = -1; //cfg version
        /// <summary>
        /// Base name of a .lng file in the Languages folder; empty or "EN" leaves MSG with no
        /// translations, so the built-in English text is shown.
        /// </summary>
        public static string LANGUAGE = "";
        /// <summary>
        /// Flag held as 0 or 1; doSetup resets any other value from the file to 1.
        /// </summary>
        public static int USE_ON_AC_POWER = 1;
        /// <summary>
        /// Sensor lumen range; doSetup resets it to 0..700 when the file's minimum is not below its
        /// maximum, and MANUAL entries outside the backlight caps take these values.
        /// </summary>
        public static int MAX_BL_LUMENS = 1444;
        public static int MIN_BL_LUMENS = 0;
        /// <summary>
        /// Caps on the level that may be set automatically, inside the reported range 0..11; an
        /// equal or inverted pair from the file reverts to 2 and 8.
        /// </summary>
        public static int MAX_BACKLIGHT = 8;
        public static int MIN_BACKLIGHT = 2;
        /// <summary>
        /// Sensor poll delay in milliseconds, kept within 1..6000 by doSetup.
        /// </summary>
        public static int POLLING_INTERVAL = 1250;
        /// <summary>
        /// Polls skipped between backlight changes; a negative value from the file becomes 0.
        /// </summary>
        public static int EXTRA_POLLS_BEFORE_SET = 1;
        /// <summary>
        /// Smallest level change that is acted on; consistencyCheck keeps it only while it is below
        /// MAX_BACKLIGHT minus MIN_BACKLIGHT.
        /// </summary>
        public static int BACKLIGHT_TOLERANCE = 0;
        /// <summary>
        /// Lumen threshold for forcing the minimum brightness, with 0 meaning off; consistencyCheck
        /// zeroes any value not strictly between 0 and MAX_BL_LUMENS.
        /// </summary>
        public static int DIM_TO_MINIMUM_BELOW = 0;
        /// <summary>
        /// 0 or 1; any other value from the file reverts to 0.
        /// </summary>
        public static int EXCEPTION_ONLY_ACTIVE_WINDOW = 0;
        /// <summary>
        /// Curve selector as listed in the saved file: 0 linear, 1 quadratic, 2 logarithmic, 3
        /// manual; a bad MANUALx value forces it to 0.
        /// </summary>
        public static int BACKLIGHT_MODE = 2;              

        /*settings_16820X*/
        public static int MAX_REPORTED_BACKLIGHT = 11;
        /// <summary>
        /// The full reported level range; MANUAL holds one entry per level, MAX minus MIN plus 1 =
        /// 12 entries with these values, and the ExceptionEntry spinners use the same bounds.
        /// </summary>
        public static int MIN_REPORTED_BACKLIGHT = 0;

        /***MANUAL***/
        public static int[] MANUAL = null;

        /*BL values set during on EXC poll*/
        public static int EXCEPTION_BACKLIGHT = -1;
                 
        /// <summary>
        /// Raw trimmed key and value strings collected by parseLine during doSetup; keys are
        /// matched case-sensitively.
        /// </summary>
        private static Dictionary<string, string> settings;       
        /// <summary>
        /// Exception tables that map a window name (EXCPRG), a class name (EXCCLS) or a
        /// class-plus-window key (EXCCLP) to a brightness level; parseExcProg fills them and
        /// saveChanges writes them back.
        /// </summary>
        public static Dictionary<String, int> exceptions;
        public static Dictionary<String, int> exceptions_class;
        public static Dictionary<String, int> exceptions_progclass;

        /// <summary>
        /// Set at the start of the first doSetup, so later calls return at once even if that first
        /// read failed.
        /// </summary>
        public static bool alreadySetUp = false;

        /// <summary>
        /// Folder prefix joined to file names by plain concatenation, so it must end with a path
        /// separator; doSetup, saveChanges and MSG read it, and while it is null only the bare file
        /// name is used.
        /// </summary>
        public static string AppPath;

        /// <summary>
        /// Loads and validates the file once; when the file is missing or has no key = value lines,
        /// settings stays empty, every field keeps its default, MANUAL is not built and only the
        /// language load runs.
        /// </summary>
        public static void doSetup()
        {
            //checks if it is already set up
            if (alreadySetUp) return;
            alreadySetUp = true;           

            // The four tables are created here, so parseLine and parseExcProg can only store into
            // them from this point on.
            settings = new Dictionary<string, string>();
            exceptions = new Dictionary<string, int>();
            exceptions_class = new Dictionary<string, int>();
            exceptions_progclass = new Dictionary<string, int>();

            StreamReader reader = null;

            //try to read from file
            try
            {
                // StreamReader detects a UTF-16 byte order mark, so the Unicode text written by
                // saveChanges reads back correctly.
                reader = new StreamReader(AppPath + "settings.txt");
                string line = "";
                while ((line = reader.ReadLine()) != null)
                {
                    parseLine(line);
                }
                                
            }
            catch (FileNotFoundException ex)
            {
                //if there is no settings file, again, do nothing here
            }
            catch (IOException ex)
            {
                // Any other I/O failure, such as the file being held open, ends the application
                // instead of running on defaults.
                MessageBox.Show("The Lumos configuration file is already open in another program, please close your Pocket Word and try again ;)", "Closing");
                Application.Exit();
                Thread.CurrentThread.Abort();
            }
            finally
            {
                if (reader != null) reader.Close();
            }
            // Conversion and checks run only when at least one key = value line was read;
            // exception lines alone do not count.
            if (settings.Count > 0)
            {

                try
                {
                    // Each key is converted in its own try block, so a value that int.Parse
                    // rejects (not a number, or outside the int range) loses only that one
                    // setting, and the message reports the default that is kept.
                    if (settings.ContainsKey("VERSION"))
                        VERSION = int.Parse(settings["VERSION"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in VERSION, you will be probably asked to recalibrate Lumos!");
                }

                try
                {
                    // The language name is taken as written; a missing .lng file is reported later
                    // by MSG.load.
                    if (settings.ContainsKey("LANGUAGE"))
                        LANGUAGE = settings["LANGUAGE"];
                }
                catch
                {
                    MessageBox.Show("Syntax error in LANGUAGE, using default built-in english!");
                }

                try
                {
                    if (settings.ContainsKey("USE_ON_AC_POWER"))
                        USE_ON_AC_POWER = int.Parse(settings["USE_ON_AC_POWER"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in USE_ON_AC_POWER, using default '" + USE_ON_AC_POWER + "'!");
                }

                try
                {
                    if (settings.ContainsKey("MAX_BL_LUMENS"))
                        MAX_BL_LUMENS = int.Parse(settings["MAX_BL_LUMENS"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in MAX_BL_LUMENS, using default '" + MAX_BL_LUMENS + "'!");
                }

                try
                {
                    if (settings.ContainsKey("MIN_BL_LUMENS"))
                        MIN_BL_LUMENS = int.Parse(settings["MIN_BL_LUMENS"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in MIN_BL_LUMENS, using default '" + MIN_BL_LUMENS + "'!");
                }

                try
                {
                    if (settings.ContainsKey("MAX_BACKLIGHT"))
                        MAX_BACKLIGHT = int.Parse(settings["MAX_BACKLIGHT"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in MAX_BACKLIGHT, using default '" + MAX_BACKLIGHT + "'!");
                }

                try
                {
                    if (settings.ContainsKey("MIN_BACKLIGHT"))
                        MIN_BACKLIGHT = int.Parse(settings["MIN_BACKLIGHT"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in MIN_BACKLIGHT, using default '" + MIN_BACKLIGHT + "'!");
                }

                try
                {
                    if (settings.ContainsKey("POLLING_INTERVAL"))
                        POLLING_INTERVAL = int.Parse(settings["POLLING_INTERVAL"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in POLLING_INTERVAL, using default '" + POLLING_INTERVAL + "'!");
                }

                try
                {
                    if (settings.ContainsKey("EXTRA_POLLS_BEFORE_SET"))
                        EXTRA_POLLS_BEFORE_SET = int.Parse(settings["EXTRA_POLLS_BEFORE_SET"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in EXTRA_POLLS_BEFORE_SET, using default '" + EXTRA_POLLS_BEFORE_SET + "'!");
                }

                try
                {
                    if (settings.ContainsKey("BACKLIGHT_TOLERANCE"))
                        BACKLIGHT_TOLERANCE = int.Parse(settings["BACKLIGHT_TOLERANCE"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in BACKLIGHT_TOLERANCE, using default '" + BACKLIGHT_TOLERANCE + "'!");
                }

                try
                {
                    if (settings.ContainsKey("DIM_TO_MINIMUM_BELOW"))
                        DIM_TO_MINIMUM_BELOW = int.Parse(settings["DIM_TO_MINIMUM_BELOW"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in DIM_TO_MINIMUM_BELOW, using default '" + DIM_TO_MINIMUM_BELOW + "'!");
                }

                try
                {
                    if (settings.ContainsKey("EXCEPTION_ONLY_ACTIVE_WINDOW"))
                        EXCEPTION_ONLY_ACTIVE_WINDOW = int.Parse(settings["EXCEPTION_ONLY_ACTIVE_WINDOW"]);
                }
                catch
                {
                    MessageBox.Show("Syntax error in EXCEPTION_ONLY_ACTIVE_WINDOW, using default '" + EXCEPTION_ONLY_ACTIVE_WINDOW + "'!");
                }

                try
                {
                    if (settings.ContainsKey("BACKLIGHT_MODE"))
                        BACKLIGHT_MODE = int.Parse(settings["BACKLIGHT_MODE"]);
                }
                catch {
                    MessageBox.Show("Syntax error in BACKLIGHT_MODE, using default '" + BACKLIGHT_MODE + "'(LINEAR)!");
                }

                // The backlight caps are checked first, since MANUAL is clamped by them.
                if (MIN_BACKLIGHT > MAX_BACKLIGHT)
                {
                    MessageBox.Show("Your MIN_BACKLIGHT and MAX_BACKLIGHT settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    MIN_BACKLIGHT = 2;
                    MAX_BACKLIGHT = 8;
                }

                // Equal caps also revert to 2 and 8, so after these two checks MIN_BACKLIGHT is
                // strictly below MAX_BACKLIGHT.
                if (MIN_BACKLIGHT == MAX_BACKLIGHT)
                {
                    MessageBox.Show("Your MIN_BACKLIGHT and MAX_BACKLIGHT settings must not be equal, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    MIN_BACKLIGHT = 2;
                    MAX_BACKLIGHT = 8;

                }

                //settings manual ...with fallbacks
                MANUAL = new int[MAX_REPORTED_BACKLIGHT - MIN_REPORTED_BACKLIGHT + 1];
                // Example with caps 2 and 8: entries 0 and 1 become MIN_BL_LUMENS and 9 to 11
                // become MAX_BL_LUMENS whatever the file says, while 2 to 8 take their MANUALx
                // value, or stay 0 when the key is absent.
                try
                {
                    for (int i = MIN_REPORTED_BACKLIGHT; i < MAX_REPORTED_BACKLIGHT + 1; i++)
                    {
                        if (settings.ContainsKey("MANUAL" + i))
                            MANUAL[i - MIN_REPORTED_BACKLIGHT] = int.Parse(settings["MANUAL" + i]);
                        // This uses the lumen limits as read, before the checks below may reset
                        // them.
                        if (i < MIN_BACKLIGHT) MANUAL[i - MIN_REPORTED_BACKLIGHT] = MIN_BL_LUMENS;
                        if (i > MAX_BACKLIGHT) MANUAL[i - MIN_REPORTED_BACKLIGHT] = MAX_BL_LUMENS;
                    }
                }
                catch {
                    // A failed parse stops the loop, so that entry and every later one stays 0
                    // without clamping, and manual mode is dropped.
                    MessageBox.Show("Syntax error in MANUALx, switching to default LINEAR BL control!");
                    BACKLIGHT_MODE = 0;
                }

                /*****FINAL CORRECTNESS CHECK*******/

                if (MIN_BL_LUMENS > MAX_BL_LUMENS)
                {
                    // The fallback here is 0..700, not the 0..1444 field defaults.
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

                // Together with the next check this keeps the interval within 1..6000 ms: 0 or a
                // negative value becomes 1250, and 9000 is cut to 6000.
                if (POLLING_INTERVAL < 1)
                {
                    MessageBox.Show("Your POLLING_INTERVAL settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    POLLING_INTERVAL = 1250;
                }

                if (POLLING_INTERVAL > 6000)
                {
                    MessageBox.Show("Sorry but maximum POLLING_INTERVAL is 6 seconds (6000) in order to be able to manage the service properly.");
                    POLLING_INTERVAL = 6000;
                }

                // Only negative counts are corrected; there is no upper bound on this setting.
                if (EXTRA_POLLS_BEFORE_SET < 0)
                {
                    MessageBox.Show("Your EXTRA_POLLS_BEFORE_SET settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    EXTRA_POLLS_BEFORE_SET = 0;
                }


                // A negative tolerance becomes 0 here; the upper bound is enforced only by
                // consistencyCheck when saving.
                if (BACKLIGHT_TOLERANCE < 0 )
                {
                    MessageBox.Show("Your BACKLIGHT_TOLERANCE settings don't make any sense, reverting to default. Please start LumosWizard and apply to automatically fix this problem.");
                    BACKLIGHT_TOLERANCE = 0;
                }

                // Flags must be exactly 0 or 1, so values such as 2 or -1 revert to the default.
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


            // Runs whether or not a settings file was read; with the default empty LANGUAGE it
            // just empties the translation table.
            MSG.load(LANGUAGE);
        }

        /// <summary>
        /// Builds a 12-entry, all-zero MANUAL only when none exists, as after a doSetup that found
        /// no settings; an existing array is left as it is.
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

        /// <summary>
        /// Sorts one raw line: key = value lines go to settings, exception tag lines go to
        /// parseExcProg, and anything else is dropped. A line containing '//' anywhere is dropped
        /// whole, not cut at the marker.
        /// </summary>
        private static void parseLine(string line)
        {
            //Ignore comments
            if (!line.Contains("//") && line.Contains("=") && !line.Contains("EXCPRG") && !line.Contains("EXCCLS") && !line.Contains("EXCCLP"))
            {
                //strip whitespaces
                line = line.Trim();

                //find breaking point
                int atIndex = line.IndexOf("=");

                //split left from right side
                string leftSide = line.Substring(0, atIndex);
                // A repeated key keeps the value of its last line.
                leftSide = leftSide.Trim();

                // The value is everything after the first '='. Example: "  POLLING_INTERVAL = 1500
                // " gives key POLLING_INTERVAL and value 1500, and "A = b = c" stores "b = c"
                // under A.
                line = line.Substring(atIndex + 1, line.Length - atIndex - 1);
                line = line.Trim();

                settings[leftSide] = line;
            }
            else
            {
                // Tag lines need both ':' and ',' and no '//'; this is why the sample exceptions
                // that saveChanges writes behind '//' are skipped.
                if(line.Contains("EXCPRG") || line.Contains("EXCCLS") || line.Contains("EXCCLP")) 
                    if (line.Contains(":") && line.Contains(",") && !line.Contains("//"))
                        parseExcProg(line);
            }
        }

        /// <summary>
        /// Splits a tag line laid out as TAG: name , level; for example "EXCPRG: MemMaid , 10"
        /// gives name MemMaid and level 10. The name runs from the first ':' to the next comma, and
        /// the level is everything after that comma.
        /// </summary>
        private static void parseExcProg(string line)
        {
            //strip whitespaces
            line = line.Trim();

            //find breaking point
            int atIndex = line.IndexOf(":");

            //split left from right side
            string rightSide = line.Substring(atIndex + 1, line.Length - atIndex - 1);
            rightSide = rightSide.Trim();

            atIndex = rightSide.IndexOf(",");
            string progName = rightSide.Substring(0, atIndex);
            progName = progName.Trim();

            rightSide = rightSide.Substring(atIndex + 1, rightSide.Length - atIndex - 1);
            rightSide = rightSide.Trim();
            // A level that int.Parse rejects discards the whole rule; levels are not range-checked
            // here.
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
            // The table is chosen by the first of EXCPRG, EXCCLS and EXCCLP found anywhere in the
            // line. Dictionary.Add throws on a repeated name, so the first rule for a name is kept
            // and later ones are reported and dropped.
            try
            {
                if (line.Contains("EXCPRG"))
                {
                    exceptions.Add(progName, bright);
                }
                else
                    if (line.Contains("EXCCLS"))
                    {
                        exceptions_class.Add(progName, bright);
                    }
                    else
                        if (line.Contains("EXCCLP"))
                        {
                            exceptions_progclass.Add(progName, bright);
                        }
            }
            catch
            {
                MessageBox.Show("List of per-application settings contains duplicate entries, second copy removed!");
            }

        }

        /// <summary>
        /// Rewrites settings.txt from the current fields: values are first normalised by
        /// consistencyCheck, then the whole file text is built in memory and written in one go,
        /// replacing the old file.
        /// </summary>
        public static void saveChanges()
        {
            consistencyCheck();

            string toSave = "";

            toSave += "//////////////////////////\n";
            toSave += "//// L*U*M*O*S ///////////\n";
            toSave += "////////////////v10 RC2 //\n";
            toSave += "//////////////////////////\n";
            toSave += "//by JDOE - Demo Crew//\n";
            toSave += "//////////////////////////\n";

            toSave += "///** You need to disable built-in auto-backlight or this won't probably work **///\n";
            toSave += "// Unlike other applicatios, this program doesn't use current light values but interpolates between 4 last reads, keep this on mind while setting up, last 4 reads are averaged to eliminate luminosity spikes and thus save power.\n";
            toSave += "\n";

            toSave += "// This file was compiled in Lumos version\n";
            // The version is written as the constant 10, not taken from the VERSION field.
            toSave += "VERSION = 10\n";
            toSave += "\n";

            toSave += "LANGUAGE = " + LANGUAGE + "\n";
            toSave += "\n";

            toSave += "// 1 = Enable Lumos while charging\n";
            toSave += "// 0 = Disable Lumos while charging\n";
            toSave += "USE_ON_AC_POWER = " + USE_ON_AC_POWER + "\n";
            toSave += "\n";

            toSave += "// Minimum possible lumens reading from the sensor(raphael 0)\n";
            toSave += "MIN_BL_LUMENS = " + MIN_BL_LUMENS + "\n";
            toSave += "// Maximum possible lumens reading from the sensor (raphael about 750)\n";
            toSave += "MAX_BL_LUMENS = " + MAX_BL_LUMENS + "\n";
            toSave += "\n";

            toSave += "// You can effectively cap minimum and maximum range of backlight changes here. Minimum backlight you want to automatically set (1 is lowest on raphael). Maximum backlight you want to automatically set (10 is highest on raphael). \n";
            toSave += "MIN_BACKLIGHT = " + MIN_BACKLIGHT + "\n";
            toSave += "MAX_BACKLIGHT = " + MAX_BACKLIGHT + "\n";
            toSave += "\n";

            toSave += "// Delay between sensor reads in ms (default 1500), more saves battery power but provides slower response on light change. Less means smoother and faster backlight changes but may require excessive amout of CPU time and battery. NOTE that this is interval of reading sensor and setting up display is set in multiplies of this interval.\n";
            toSave += "POLLING_INTERVAL = " + POLLING_INTERVAL + "\n";
            toSave += "\n";

            toSave += "// How many polls to wait before display brighntess is set? 0 means on every poll, 1 means on every second poll, 2 means on every 3rd poll. (default 1). Higher values conserve battery power but increase the delay between backlight changes.\n";
            toSave += "EXTRA_POLLS_BEFORE_SET = " + EXTRA_POLLS_BEFORE_SET + "\n";
            toSave += "\n";

            toSave += "// Display backlight tolerance means the brighntess will not change until a change higher than this value is required. Example: brightness is 4 and tolerance 1, new brightness is 5 (5-4=1 -> discarted),new brightness is 6 (6-4=2 -> set). This conserves battery power on only mild light condition changes.\n";
            toSave += "BACKLIGHT_TOLERANCE = " + BACKLIGHT_TOLERANCE + "\n";
            toSave += "\n";

            toSave += "// Disregard the MIN/MAX_BACKLIGHT under this luminosity value and set minimal possible brightness  (0 to disable)\n";
            toSave += "DIM_TO_MINIMUM_BELOW = " + DIM_TO_MINIMUM_BELOW + "\n";
            toSave += "\n";

            toSave += "// apply exception only for active window (extra pinvoke overhead)\n";
            toSave += "EXCEPTION_ONLY_ACTIVE_WINDOW = " + EXCEPTION_ONLY_ACTIVE_WINDOW + "\n";
            toSave += "\n";            

            toSave += "// BL MODE OVERRIDE 0=linear,1=quadratic,2=logaritmic,3=manual\n";
            toSave += "BACKLIGHT_MODE = " + BACKLIGHT_MODE + "\n";            
            toSave += "\n";

            toSave += "// manual backlight settings\n";
            // Writes one MANUALx line per reported level, 0 to 11; when MANUAL is null the
            // indexing throws, the empty catch swallows it, and 0 is written.
            for (int i = MIN_REPORTED_BACKLIGHT; i < MAX_REPORTED_BACKLIGHT + 1; i++)
            {
                int lum = 0;
                try
                {
                    lum = MANUAL[i - MIN_REPORTED_BACKLIGHT];
                }
                catch { }
                toSave += "MANUAL" + i + " = " + lum + "\n";
            }
            toSave += "\n";


            // These sample lines contain '//', so parseLine ignores them on the next load.
            toSave += "// Sample program exceptions (Remove the //):\n";
            toSave += "// EXCPRG:   Window Name,    brightness_level\n";
            toSave += "// EXCPRG:   MemMaid,    10\n";
            toSave += "\n";

            toSave += "// Sample class exception, 2 possible variants, CLS=classname only, CLP=classname+windowname (Remove the //):\n";
            toSave += "// EXCCLS:   class_Name,    5\n";
            toSave += "// EXCCLP:   class_Name,    7\n";
            toSave += "\n";
            toSave += "\n";

            toSave += "// LumosWizard generated program exceptions:\n";
            toSave += "\n";
            // Rules are written as "TAG: name , level", the layout that parseExcProg splits on ':'
            // and ','.
            foreach (KeyValuePair<string, int> kvp in exceptions)
            {
                toSave += "EXCPRG: " + kvp.Key + " , " + kvp.Value + "\n";
            }
            foreach (KeyValuePair<string, int> kvp in exceptions_class)
            {
                toSave += "EXCCLS: " + kvp.Key + " , " + kvp.Value + "\n";
            }
            foreach (KeyValuePair<string, int> kvp in exceptions_progclass)
            {
                toSave += "EXCCLP: " + kvp.Key + " , " + kvp.Value + "\n";
            }
            toSave += "\n";

            StreamWriter writer = null;
            Stream file = null;

            try
            {
                // FileMode.Create truncates an existing file or creates a new one.
                file = new FileStream(AppPath + "settings.txt", FileMode.Create);
                // Encoding.Unicode writes UTF-16 with a byte order mark, which the StreamReader in
                // doSetup detects.
                writer = new StreamWriter(file, System.Text.Encoding.Unicode);
                writer.Write(toSave);
            }
            catch (FileNotFoundException ex)
            {
                MessageBox.Show("Error saving config file, none exists. WTH? I'm supposed to create one, report this please xD", "Lumos");
            }
            catch (IOException ex)
            {
                MessageBox.Show("The Lumos configuration file is already open in another program, please close your Pocket Word and try again ;)", "Closing");
            }
            finally
            {
                // Closing the writer flushes the text and also closes the FileStream beneath it.
                if (writer != null) writer.Close();
            }
        }

        /// <summary>
        /// Resets out-of-range fields before saving, without showing any messages.
        /// </summary>
        private static void consistencyCheck()
        {
            // Tolerance is measured against the caps as they stand before the two cap lines below
            // run. Example with caps 2 and 8: values 1 to 5 are kept, while 6 or more and
            // negatives become 0.
            BACKLIGHT_TOLERANCE = BACKLIGHT_TOLERANCE > 0 && BACKLIGHT_TOLERANCE < MAX_BACKLIGHT - MIN_BACKLIGHT ? BACKLIGHT_TOLERANCE : 0;
            // With MAX_BL_LUMENS at 1444, a threshold of 1500, or any value below 1, becomes 0,
            // which turns the feature off.
            DIM_TO_MINIMUM_BELOW = DIM_TO_MINIMUM_BELOW > 0 && DIM_TO_MINIMUM_BELOW < MAX_BL_LUMENS ? DIM_TO_MINIMUM_BELOW : 0;
            // Example: a MAX_BACKLIGHT of 0 or 12 becomes 11, and a MIN_BACKLIGHT of -1 or 11
            // becomes 0; the two caps are not checked against each other here.
            MAX_BACKLIGHT = MAX_BACKLIGHT > MIN_REPORTED_BACKLIGHT && MAX_BACKLIGHT <= MAX_REPORTED_BACKLIGHT ? MAX_BACKLIGHT : MAX_REPORTED_BACKLIGHT; //not to exceed 11 or reach 0
            MIN_BACKLIGHT = MIN_BACKLIGHT >= MIN_REPORTED_BACKLIGHT && MIN_BACKLIGHT < MAX_REPORTED_BACKLIGHT ? MIN_BACKLIGHT : MIN_REPORTED_BACKLIGHT; //not to exceed 11 or reach 0
            // Only non-positive intervals are reset; the 6000 ms cap from doSetup is not applied
            // here.
            POLLING_INTERVAL = POLLING_INTERVAL > 0 ? POLLING_INTERVAL : 1250;
        }

    }
}
