using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace LumosWizard
{
    static class Program
    {
        /// <summary>
        /// settings.txt and the Languages folder are looked for beside the executable.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            CONFIG.AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            Application.Run(new WizardForm());
        }
    }
}
