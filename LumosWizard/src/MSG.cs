/*
 * Translates interface text. load fills a table from Languages\<name>.lng under CONFIG.AppPath,
 * and go looks up an English string, returning the input unchanged when no translation exists.
 * CONFIG.doSetup calls load with the configured language, and control rewrites a control's Text in
 * place.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace LumosWizard
{
    class MSG
    {
        public static Dictionary<string, string> translation = new Dictionary<string, string>();
        public static string all = "";

        /// <summary>
        /// A missing key throws KeyNotFoundException, which is caught so the original string is
        /// returned.
        /// </summary>
        public static string go(string str)
        {
            string res = str;
            try
            {
                res = translation[str];
            }
            catch { }

            return res;
        }

        public static void control(Control control)
        {
            control.Text = go(control.Text);
        }

        public static void load(string filename)
        {
            translation.Clear();
            translation = new Dictionary<string,string>();
            // Empty or "EN" leaves the table empty, so every lookup returns its English input.
            if (filename == "") return;
            if (filename == "EN") return;
            StreamReader reader = null;
            string all = "";
            try
            {
                reader = new StreamReader(CONFIG.AppPath + "Languages\\" + filename + ".lng");
                string line = "";                
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines containing '//' are dropped and the rest are joined without
                    // separators, so an entry may span several lines.
                    if(line.IndexOf("//")<0) all += line;
                }
            }
            catch (FileNotFoundException ex)
            {
                MessageBox.Show("The Lumos language file could not be loaded. Reverting to built-in langiage.", "Error");
            }
            catch (IOException ex)
            {
                MessageBox.Show("The Lumos language file is already open in another program. Reverting to bilt-in langiage.", "Error");
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            // Values are runs ending in '}' and keys are runs ending in '>', and neither may
            // contain '^' or the other kind of bracket. The i-th key is paired with the i-th
            // value, so "<Cancel>{Abbrechen}" maps Cancel to Abbrechen.
            Regex r = new Regex("{?([^<^>]+)}");
            MatchCollection matches = r.Matches(all);
            r = new Regex("<?([^{^}]+)>");
            MatchCollection keys = r.Matches(all);
            for (int i = 0; i < keys.Count; i++)
            {
                try
                {
                    // A duplicate key makes Add throw, and a key with no matching value makes the
                    // index fail; both are caught, so the entry is skipped and the first
                    // translation of a key is kept.
                    if (!translation.ContainsKey(keys[i].Value)) translation.Add(regenerate(keys[i].Value), regenerate(matches[i].Value));
                }
                catch { }
            }
        }

        /// <summary>
        /// Strips the bracket characters, then decodes &amp;lt; &amp;gt; &amp;lb; &amp;rb; and
        /// &amp;cmnt; into &lt; &gt; { } and //, letting texts carry characters that the format
        /// reserves.
        /// </summary>
        private static string regenerate(string str)
        { 
            string s = str.Trim();
            s = s.Replace("{", "").Replace("}", "").Replace("<", "").Replace(">", "");
            s = s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&lb;", "{").Replace("&rb;", "}");
            s = s.Replace("&cmnt;", "//");
            return s;
        }

        public static List<string> getLanguageList()
        {
            List<string> result = new List<string>();
            try
            {
                // A missing Languages folder throws, which yields an empty list.
                string[] files = Directory.GetFiles(CONFIG.AppPath+"Languages\\", "*.lng");
                for (int i = 0; i < files.Length; i++)
                {
                    result.Add(Path.GetFileNameWithoutExtension(files[i]));
                }
            }
            catch { }

            return result;

        }
    }
}
