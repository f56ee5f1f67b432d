/*
 * Registers the program in the current user's Windows Run key so it starts at logon with a
 * "--tepsi" argument. Enable writes the value, Disable removes it, and IsEnabled only checks that
 * the value exists, not what it contains.
 */
using Microsoft.Win32;

namespace QuariRel.Windows
{
    public static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "QuariRel";

        public static void Enable(string exePath)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (key == null) return;
                // The path is wrapped in quotes so that a folder path containing spaces is still
                // read as one executable before the argument.
                key.SetValue(Name, $"\"{exePath}\" --tepsi");
            }
        }

        public static void Disable()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                key?.DeleteValue(Name, false);
        }

        public static bool IsEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key?.GetValue(Name) != null;
        }
    }
}
