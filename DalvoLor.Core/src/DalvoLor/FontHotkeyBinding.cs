/*
 * Parses text such as Ctrl+Alt+F5 into Win32 modifier flags and a virtual-key code, and throws
 * InvalidDataException for anything outside the accepted forms.
 */
using System;
using System.IO;

namespace DalvoLor
{
    /// <summary>
    /// Immutable Win32 hotkey value.
    /// </summary>
    public readonly struct FontHotkeyBinding
    {
        public uint Modifiers { get; }
        public uint Key { get; }

        private FontHotkeyBinding(uint modifiers, uint key)
        {
            Modifiers = modifiers;
            Key = key;
        }

        public static FontHotkeyBinding Parse(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 32)
                throw new InvalidDataException("快捷键格式无效。");

            uint modifiers = 0;
            // Two to four parts means one to three modifiers followed by the key; Ctrl+ still
            // splits into two parts, and its empty key is rejected below.
            string[] parts = value.Split(new[] { '+' });
            if (parts.Length < 2 || parts.Length > 4)
                throw new InvalidDataException("快捷键需要 Ctrl 或 Alt 与一个字母、数字或 F 功能键。");

            for (int index = 0; index < parts.Length - 1; index++)
            {
                uint flag;
                switch (parts[index])
                {
                    case "Ctrl": flag = 0x0002; break;
                    case "Alt": flag = 0x0001; break;
                    case "Shift": flag = 0x0004; break;
                    default: flag = 0; break;
                }

                // Modifier names are case-sensitive, and a repeat such as Ctrl+Ctrl+A is rejected.
                if (flag == 0 || (modifiers & flag) != 0)
                    throw new InvalidDataException("快捷键修饰键无效。");
                modifiers |= flag;
            }

            // Shift alone is not enough; Ctrl or Alt must be set.
            if ((modifiers & 0x0003) == 0)
                throw new InvalidDataException("快捷键需要 Ctrl 或 Alt。");

            string key = parts[parts.Length - 1];
            uint virtualKey;
            // Letters and digits use their character code, e.g. A is 0x41, and a lone F takes this
            // branch. F1 to F12 map to 0x70 to 0x7B, while F0, F13 and lowercase keys are refused.
            if (key.Length == 1 && ((key[0] >= 'A' && key[0] <= 'Z') || (key[0] >= '0' && key[0] <= '9')))
                virtualKey = key[0];
            else if (key.StartsWith("F", StringComparison.Ordinal) &&
                     int.TryParse(key.Substring(1), out int function) &&
                     function >= 1 && function <= 12)
                virtualKey = (uint)(0x70 + function - 1);
            else
                virtualKey = 0;

            // 0x57 is W, so only plain Ctrl+W is blocked; Ctrl+Shift+W is accepted.
            if (virtualKey == 0 || (modifiers == 0x0002 && virtualKey == 0x57))
                throw new InvalidDataException("此快捷键不可用，请选择其他组合。");

            return new FontHotkeyBinding(modifiers, virtualKey);
        }
    }
}
