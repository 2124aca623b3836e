/*
 * Reads one INI value through the Win32 GetPrivateProfileString call, retrying with a larger
 * buffer until the value fits or the size cap is reached; a missing key yields an empty string
 * because "" is passed as the default.
 */
using System.Runtime.InteropServices;

namespace GameLauncher.Services.Update.IniFileService
{
    /// <summary>
    /// Reads INI values via Win32 GetPrivateProfileString.
    /// </summary>
    public sealed class IniFileServiceWin32 : IIniFileService
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            [Out] char[] lpReturnedString,
            uint nSize,
            string lpFileName);

        /// <inheritdoc />
        public string ReadValue(string iniPath, string section, string key)
        {
            const int DefaultCapacity = 256;
            const int MaxCapacity = 32768; // matches GetPrivateProfileString MAX_PROFILE_STRING

            int capacity = DefaultCapacity;
            char[] buffer = new char[capacity];

            while (capacity <= MaxCapacity)
            {
                uint read = GetPrivateProfileString(section, key, "", buffer, (uint)capacity, iniPath);

                // The API returns capacity minus one when the value was cut off, so with 256 chars
                // a result of 255 means truncation and the loop retries.
                if (read < (uint)(capacity - 1))
                {
                    return new string(buffer, 0, (int)read);
                }

                // Doubling runs 256, 512, up to 32768 after seven steps.
                int nextCapacity = capacity * 2;
                if (nextCapacity > MaxCapacity)
                {
                    nextCapacity = MaxCapacity;
                }

                // At the cap the clamped size stops growing, so the truncated text is returned.
                if (nextCapacity == capacity)
                {
                    return new string(buffer, 0, (int)read);
                }

                capacity = nextCapacity;
                buffer = new char[capacity];
            }

            return new string(buffer);
        }
    }
}
