/*
 * Builds the wizard's one window as three tab pages and fills each control from CONFIG once
 * CONFIG.doSetup has read settings.txt and the language. A one-second timer shows the live sensor
 * reading on the Calibration page and gathers the titles of active windows, which can become
 * program rules. The calibration buttons copy that reading into the lumen inputs. Changing the
 * level sets the backlight at once and edits that level's entry in CONFIG.MANUAL directly. Apply
 * copies every other input back into CONFIG, rebuilds the three rule tables from the rows, and
 * saves through CONFIG.saveChanges.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LumosWizard.Properties;

namespace LumosWizard
{
    /// <summary>
    /// The wizard's one window: the settings, the sensor calibration and the per-window rules,
    /// written back to settings.txt by Apply.
    /// </summary>
    class WizardForm : Form
    {
        /// <summary>
        /// Sets the backlight live while calibrating, and its curBrightness is the starting value
        /// of the level input.
        /// </summary>
        internal BacklightSetup backlight;
        internal TabControl pages;
        internal TabPage calibrationPage;
        internal CheckBox useOnACPower, exceptionOnlyActiveWindow;
        internal NumericUpDown minLumens, maxLumens, minBacklight, maxBacklight, pollingInterval, extraPolls, tolerance, dimBelow;
        internal ComboBox mode, language;
        internal Label reading;
        internal NumericUpDown level, threshold;
        internal Panel rules;
        /// <summary>
        /// One row per rule, in the order added; the count gives the next row its index, and
        /// applyChanges reads every row, named or not.
        /// </summary>
        internal List<ExceptionEntry> entries = new List<ExceptionEntry>();
        internal ListBox windows;
        internal Button apply, takeMinimum, takeMaximum, takeThreshold, add, addWindow;
        /// <summary>
        /// A Windows Forms timer, so pollSensorAndWindow runs on the UI thread and may touch the
        /// controls directly.
        /// </summary>
        private Timer poll;
        private WindowLogger logger = new WindowLogger();

        public WizardForm()
        {
            // BacklightSetup comes first: it fills the reported backlight range that doSetup sizes
            // MANUAL by. The texts are made after doSetup, which loads the language.
            backlight = new BacklightSetup();
            CONFIG.doSetup();

            Text = MSG.go("Lumos Wizard");
            Icon = Resources.Icon1;
            ClientSize = new Size(480, 560);
            PictureBox picture = new PictureBox();
            picture.Image = Resources.Image1;
            picture.SizeMode = PictureBoxSizeMode.StretchImage;
            picture.Bounds = new Rectangle(0, 0, 480, 60);
            Controls.Add(picture);
            pages = new TabControl();
            pages.Bounds = new Rectangle(0, 60, 480, 460);
            Controls.Add(pages);
            // The picture takes y 0..60 and the tabs 60..520, so the Apply button fills the last
            // 40 pixels of the 560-pixel client area, below every page.
            apply = button(this, "Apply", new Rectangle(0, 520, 480, 40), delegate { applyChanges(); });

            TabPage page = addPage("Settings");
            // The third argument is the row number, which places a control at y = 10 + row * 28;
            // the last row, 11, lands at 318.
            useOnACPower = check(page, "Enable Lumos while charging", 0, CONFIG.USE_ON_AC_POWER);
            minLumens = number(page, "Minimum lumens (darkest reading)", 1, CONFIG.MIN_BL_LUMENS, 0, 100000);
            maxLumens = number(page, "Maximum lumens (brightest reading)", 2, CONFIG.MAX_BL_LUMENS, 0, 100000);
            // Both backlight inputs are bounded by the device's reported range, so set clamps a
            // saved value that lies outside it instead of throwing.
            minBacklight = number(page, "Minimum backlight", 3, CONFIG.MIN_BACKLIGHT, CONFIG.MIN_REPORTED_BACKLIGHT, CONFIG.MAX_REPORTED_BACKLIGHT);
            maxBacklight = number(page, "Maximum backlight", 4, CONFIG.MAX_BACKLIGHT, CONFIG.MIN_REPORTED_BACKLIGHT, CONFIG.MAX_REPORTED_BACKLIGHT);
            pollingInterval = number(page, "Polling interval (ms)", 5, CONFIG.POLLING_INTERVAL, 1, 6000);
            extraPolls = number(page, "Extra polls before set", 6, CONFIG.EXTRA_POLLS_BEFORE_SET, 0, 100);
            tolerance = number(page, "Backlight tolerance", 7, CONFIG.BACKLIGHT_TOLERANCE, 0, 100);
            dimBelow = number(page, "Dim to minimum below (lumens, 0 = off)", 8, CONFIG.DIM_TO_MINIMUM_BELOW, 0, 100000);
            exceptionOnlyActiveWindow = check(page, "Exceptions only for the active window", 9, CONFIG.EXCEPTION_ONLY_ACTIVE_WINDOW);
            List<string> modes = new List<string>();
            modes.Add(MSG.go("Linear"));
            modes.Add(MSG.go("Quadratic"));
            modes.Add(MSG.go("Logarithmic"));
            modes.Add(MSG.go("Manual"));
            // The position in this list is the number stored as BACKLIGHT_MODE, so the four Add
            // calls must keep this order: index 3 is Manual.
            mode = choice(page, "Backlight mode", 10, modes, CONFIG.BACKLIGHT_MODE);
            List<string> languages = MSG.getLanguageList();
            // EN is the built-in language and has no file, so it is put first. If CONFIG.LANGUAGE
            // is missing from the list, IndexOf gives -1 and choice falls back to index 0, EN.
            languages.Insert(0, "EN");
            language = choice(page, "Language (at the next start)", 11, languages, languages.IndexOf(CONFIG.LANGUAGE));

            page = calibrationPage = addPage("Calibration");
            // Narrowed to 260 pixels so the label does not reach over the reading shown at x 280.
            label(page, "Sensor reading (lumens)", 0).Width = 260;
            reading = new Label();
            reading.Bounds = new Rectangle(280, 12, 180, 20);
            page.Controls.Add(reading);
            // The reading goes straight into the Settings page's input, clamped to 0..100000;
            // nothing reaches CONFIG until Apply.
            takeMinimum = button(page, "Take as minimum lumens", row(1), delegate { set(minLumens, readLumens()); });
            takeMaximum = button(page, "Take as maximum lumens", row(2), delegate { set(maxLumens, readLumens()); });
            level = number(page, "Backlight level", 3, backlight.curBrightness, CONFIG.MIN_REPORTED_BACKLIGHT, CONFIG.MAX_REPORTED_BACKLIGHT);
            // MANUAL holds one threshold per reported level, indexed from MIN_REPORTED_BACKLIGHT:
            // with a range of 0..10 it has 11 entries and level 7 is MANUAL[7]; with a minimum of
            // 1, level 1 would be index 0.
            threshold = number(page, "Manual threshold of this level (lumens)", 4, CONFIG.MANUAL[(int)level.Value - CONFIG.MIN_REPORTED_BACKLIGHT], 0, 100000);
            takeThreshold = button(page, "Take reading as threshold", row(5), delegate { set(threshold, readLumens()); });
            // Moving the level changes the screen at once, so the sensor can be read under that
            // level. Setting the threshold then fires threshold.ValueChanged, which writes the
            // shown value, clamped if needed, back into MANUAL.
            level.ValueChanged += delegate
            {
                backlight.setBrightness((int)level.Value);
                set(threshold, CONFIG.MANUAL[(int)level.Value - CONFIG.MIN_REPORTED_BACKLIGHT]);
            };
            // Unlike the other inputs, threshold edits go into CONFIG.MANUAL immediately, at the
            // index of the level shown; Apply saves the array as it stands.
            threshold.ValueChanged += delegate { CONFIG.MANUAL[(int)level.Value - CONFIG.MIN_REPORTED_BACKLIGHT] = (int)threshold.Value; };
            if (CONFIG.VERSION < 10)
            {
                // No settings.txt, or one of an older version: the lumen range must be taken anew.
                Label calibrate = label(page, "Lumos needs calibrating: take the darkest and the brightest readings, then Apply.", 6);
                // Made two rows tall so the long text can wrap.
                calibrate.Height = 40;
                pages.SelectedTab = page;
            }

            page = addPage("Exceptions");
            rules = new Panel();
            rules.Bounds = new Rectangle(0, 0, 470, 240);
            rules.AutoScroll = true;
            page.Controls.Add(rules);
            // The rules are loaded in the order PRG, CLS, CLP with type 0, 1, 2, which matches the
            // order of the tables that applyChanges fills.
            foreach (KeyValuePair<string, int> rule in CONFIG.exceptions) addRule(rule.Key, 0, rule.Value);
            foreach (KeyValuePair<string, int> rule in CONFIG.exceptions_class) addRule(rule.Key, 1, rule.Value);
            foreach (KeyValuePair<string, int> rule in CONFIG.exceptions_progclass) addRule(rule.Key, 2, rule.Value);
            // The new row is blank and at the lowest level; it is saved only once it has a name.
            add = button(page, "Add", new Rectangle(8, 246, 200, 24), delegate { addRule("", 0, CONFIG.MIN_REPORTED_BACKLIGHT); });
            label(page, "Active windows seen", 10);
            windows = new ListBox();
            windows.Bounds = new Rectangle(8, 310, 450, 80);
            page.Controls.Add(windows);
            addWindow = button(page, "Add as program rule", new Rectangle(8, 396, 200, 24), delegate
            {
                // With nothing selected the click does nothing; a chosen title always becomes a
                // type 0 program rule.
                if (windows.SelectedItem != null) addRule((string)windows.SelectedItem, 0, CONFIG.MIN_REPORTED_BACKLIGHT);
            });

            poll = new Timer();
            poll.Interval = 1000;
            poll.Tick += delegate { pollSensorAndWindow(); };
            poll.Enabled = true;
            // The timer belongs to no container, so it is disposed along with the form and its
            // ticks stop once the form is gone.
            Disposed += delegate { poll.Dispose(); };
        }

        /// <summary>
        /// Shows the live reading and logs each new title of the active window.
        /// </summary>
        internal void pollSensorAndWindow()
        {
            reading.Text = readLumens().ToString();
            string title = logger.getCurActiveWindowName();
            // Empty titles are skipped, and a title already listed is not added again, so repeated
            // polls of the same window leave one entry.
            if (title != "" && !windows.Items.Contains(title)) windows.Items.Add(title);
        }

        /// <summary>
        /// Lumos compares every lumen setting against twice the raw reading, so it is shown and
        /// taken in those units.
        /// </summary>
        private int readLumens()
        {
            // The sensor is opened, read and closed on every call; no handle is kept between
            // polls.
            IntPtr handle = HTCNativeMethods.HTCSensorOpen(HTCSensor.Light);
            HTCLightSensorData sensorData;
            HTCNativeMethods.HTCSensorGetDataOutput(handle, out sensorData);
            HTCNativeMethods.HTCSensorClose(handle);
            // A raw reading of 150 is shown as 300, and 700 as 1400.
            return sensorData.Luminance * 2;
        }

        /// <summary>
        /// Adds one rule row; type is the index of PRG, CLS or CLP.
        /// </summary>
        internal void addRule(string name, int type, int light)
        {
            // The current count is the new row's index, so each new row comes after the rows
            // already in the panel.
            ExceptionEntry entry = new ExceptionEntry(rules, 0, 0, entries.Count);
            entry.name.Text = name;
            entry.type.SelectedIndex = type;
            set(entry.light, light);
            entries.Add(entry);
        }

        /// <summary>
        /// Writes every input back to CONFIG and saves settings.txt. A rule row with no name is
        /// left out, since an empty EXCPRG name would match every title in Lumos.
        /// </summary>
        internal void applyChanges()
        {
            // The settings file keeps these flags as integers, 1 for on and 0 for off.
            CONFIG.USE_ON_AC_POWER = useOnACPower.Checked ? 1 : 0;
            CONFIG.MIN_BL_LUMENS = (int)minLumens.Value;
            CONFIG.MAX_BL_LUMENS = (int)maxLumens.Value;
            CONFIG.MIN_BACKLIGHT = (int)minBacklight.Value;
            CONFIG.MAX_BACKLIGHT = (int)maxBacklight.Value;
            CONFIG.POLLING_INTERVAL = (int)pollingInterval.Value;
            CONFIG.EXTRA_POLLS_BEFORE_SET = (int)extraPolls.Value;
            CONFIG.BACKLIGHT_TOLERANCE = (int)tolerance.Value;
            CONFIG.DIM_TO_MINIMUM_BELOW = (int)dimBelow.Value;
            CONFIG.EXCEPTION_ONLY_ACTIVE_WINDOW = exceptionOnlyActiveWindow.Checked ? 1 : 0;
            CONFIG.BACKLIGHT_MODE = mode.SelectedIndex;
            // The chosen language takes effect only at the next start; the current texts stay as
            // they are.
            CONFIG.LANGUAGE = (string)language.SelectedItem;
            // New dictionaries are made so that deleted rows do not survive, and the tables are
            // not edited while anything else still refers to them.
            CONFIG.exceptions = new Dictionary<string, int>();
            CONFIG.exceptions_class = new Dictionary<string, int>();
            CONFIG.exceptions_progclass = new Dictionary<string, int>();
            // The position in this array equals the type combo's index: 0 for PRG, 1 for CLS, 2
            // for CLP.
            Dictionary<string, int>[] tables = { CONFIG.exceptions, CONFIG.exceptions_class, CONFIG.exceptions_progclass };
            foreach (ExceptionEntry entry in entries)
            {
                string name = entry.name.Text.Trim();
                // Math.Max sends a row with no type selected (-1) to the program table. A later
                // row with the same name and type overwrites an earlier one, so the last row wins.
                if (name != "") tables[Math.Max(0, entry.type.SelectedIndex)][name] = (int)entry.light.Value;
            }
            // saveChanges may still change values on the way out; the tests show it clamping the
            // backlight range and resetting the tolerance, the dim limit and the interval.
            CONFIG.saveChanges();
            MessageBox.Show(MSG.go("The settings were saved."), "Lumos");
        }

        private TabPage addPage(string text)
        {
            TabPage page = new TabPage(MSG.go(text));
            pages.TabPages.Add(page);
            return page;
        }

        private static Rectangle row(int number)
        {
            // Gives row 5 the bounds y 150..174, level with the input of the same row number;
            // labels sit 2 pixels lower, at 12 + row * 28.
            return new Rectangle(8, 10 + number * 28, 260, 24);
        }

        private static void set(NumericUpDown input, int value)
        {
            // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so
            // the value is clamped first; for example, 120000 for an input of 0..100000 becomes
            // 100000.
            input.Value = Math.Max(input.Minimum, Math.Min(input.Maximum, value));
        }

        /// <summary>
        /// Adds a control with its text translated.
        /// </summary>
        private static T place<T>(Control parent, T control, string text, Rectangle bounds) where T : Control
        {
            // The English text is set first and MSG.control then replaces it with its translation,
            // as the German Apply button in the tests shows.
            control.Text = text;
            MSG.control(control);
            control.Bounds = bounds;
            parent.Controls.Add(control);
            return control;
        }

        private static Label label(Control parent, string text, int number)
        {
            return place(parent, new Label(), text, new Rectangle(8, 12 + number * 28, 450, 20));
        }

        private static Button button(Control parent, string text, Rectangle bounds, EventHandler click)
        {
            Button button = place(parent, new Button(), text, bounds);
            button.Click += click;
            return button;
        }

        private static CheckBox check(Control parent, string text, int number, int value)
        {
            CheckBox check = place(parent, new CheckBox(), text, new Rectangle(8, 10 + number * 28, 450, 24));
            // Only 1 ticks the box; 0 or any other value leaves it clear.
            check.Checked = value == 1;
            return check;
        }

        private static NumericUpDown number(Control parent, string text, int number, int value, int minimum, int maximum)
        {
            label(parent, text, number).Width = 260;
            NumericUpDown input = new NumericUpDown();
            // The range is set before the value, so set clamps the value to this input's own
            // limits.
            input.Minimum = minimum;
            input.Maximum = maximum;
            set(input, value);
            input.Bounds = new Rectangle(280, 10 + number * 28, 180, 22);
            parent.Controls.Add(input);
            return input;
        }

        private static ComboBox choice(Control parent, string text, int number, List<string> items, int selected)
        {
            label(parent, text, number).Width = 260;
            ComboBox input = new ComboBox();
            // DropDownList lets the user pick only listed items, so SelectedItem is always one of
            // them.
            input.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (string item in items) input.Items.Add(item);
            // An index outside the list, such as -1 from IndexOf, selects the first item.
            input.SelectedIndex = selected >= 0 && selected < items.Count ? selected : 0;
            input.Bounds = new Rectangle(280, 10 + number * 28, 180, 22);
            parent.Controls.Add(input);
            return input;
        }
    }
}
