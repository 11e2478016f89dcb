// Stand-in for the Windows Mobile SDK's Microsoft.WindowsMobile.Status.RegistryState, which no
// registry serves. It keeps only what Lumos and LumosStarter call, a value read and written under
// a key of HKEY_CURRENT_USER, and hands on to Microsoft.Win32.Registry (Mono keeps
// HKEY_CURRENT_USER on disk, so a value written by one process is read by the next).
namespace Microsoft.WindowsMobile.Status
{
    using Microsoft.Win32;

    public class RegistryState
    {
        private readonly string key;
        private readonly string valueName;

        /// <summary>
        /// The key is a full name, "HKEY_CURRENT_USER\..." for both callers.
        /// </summary>
        public RegistryState(string key, string valueName)
        {
            this.key = key.Substring(key.IndexOf('\\') + 1);
            this.valueName = valueName;
        }

        public object CurrentValue
        {
            get
            {
                using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(key))
                {
                    return subKey == null ? null : subKey.GetValue(valueName);
                }
            }
            set
            {
                using (RegistryKey subKey = Registry.CurrentUser.CreateSubKey(key))
                {
                    subKey.SetValue(valueName, value);
                    // Mono writes a value to disk some seconds later unless it is flushed; the
                    // phone's registry has it at once for the next process.
                    subKey.Flush();
                }
            }
        }
    }
}
