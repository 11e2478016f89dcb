/*
 * Builds one editable exception-rule row inside the owner control: a name box, a PRG/CLS/CLP tag
 * picker and a brightness spinner. Sizes and x positions scale from a 240x268 layout by the size
 * of the owner's grandparent, and each row is moved down by its index.
 */
using System.Windows.Forms;
using System.Drawing;

namespace LumosWizard
{
    class ExceptionEntry
    {
        public TextBox name;
        public ComboBox type;
        public NumericUpDown light;

        /// <summary>
        /// owner must have both a parent and a grandparent, because their size sets the scale.
        /// </summary>
        public ExceptionEntry(Control owner, int x, int y, int number)
        {
            // The scale is the grandparent's size over 240x268: a 480-wide grandparent gives 2,
            // and a 240-high one about 0.9.
            float widthmultiplier = owner.Parent.Parent.Width / 240f;
            float heightmultiplier = owner.Parent.Parent.Height / 268f;

            name = new TextBox();
            name.Size = new Size((int)(115 * widthmultiplier), (int)(21 * heightmultiplier));
            name.WordWrap = false;

            type = new ComboBox();
            type.Size = new Size((int)(43 * widthmultiplier), (int)(20 * heightmultiplier));
            type.Location = new Point((int)(123 * widthmultiplier), 0);
            type.Font = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Regular);
            // The tag choices match the EXCPRG, EXCCLS and EXCCLP prefixes used in settings.txt.
            type.Items.Add("PRG");
            type.Items.Add("CLS");
            type.Items.Add("CLP");

            light = new NumericUpDown();
            light.Size = new Size((int)(46 * widthmultiplier), (int)(22 * heightmultiplier));
            light.Location = new Point((int)(173 * widthmultiplier), 0);
            // Spinner bounds follow the reported backlight range, 0 to 11.
            light.Minimum = CONFIG.MIN_REPORTED_BACKLIGHT;
            light.Maximum = CONFIG.MAX_REPORTED_BACKLIGHT;           

            owner.Controls.Add(name);
            owner.Controls.Add(type);
            owner.Controls.Add(light);

            // Rows are stacked by index after the controls are added: with a 22-pixel-high
            // spinner, row 0 stays at 0 and row 2 moves down (22 + 3) * 2 = 50.
            name.Top += (light.Height + 3) * number;
            type.Top += (light.Height + 3) * number;
            light.Top += (light.Height + 3) * number;
        }
    }
}
