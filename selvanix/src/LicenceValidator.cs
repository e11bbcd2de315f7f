using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace selvanix
{
    /// <summary>
    /// A licensing class based on the processor serial number
    /// </summary>
    internal static class LicenceValidator
    {
        /// <summary>
        /// Method that verifies the given identity code against the licence key using the processor serial number.
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="key"></param>
        /// <param name="licence"></param>
        /// <returns></returns>
        internal static bool VerifyLicence(string identity, string key, string licence)
        {
            // Placeholder kept if the console command or the regex fails. The hash still runs, so
            // the licence cannot match the real serial.
            string serial = "INVALID!";
            try
            {
                string version = string.Empty;
                // The serial is taken from the "ver" output, from the text between the last '#'
                // and the closing ']'.
                if (CrestronConsole.SendControlSystemCommand("ver", ref version))
                {
                    // use the ver string to extract the serial number from the processor
                    var pattern = new Regex(@".+?\[.+#(.+?)\]");
                    Match match = pattern.Match(version);
                    if ((match.Success))
                        serial = match.Groups[1].Value;
                }
            }
            catch (Exception ex)
            {
                // An exception here fails verification immediately and does not fall back to the
                // placeholder.
                ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue: {2}", identity, licence, ex.Message);
                return false;
            }

            try
            {
                // Identity and key are lower-cased and trimmed, and the serial is only
                // lower-cased. Any change to this order or casing changes every issued licence.
                string source = string.Format("{0}{1}{2}",
                                    identity.ToLower().Trim(),
                                    serial.ToLower(),
                                    key.ToLower().Trim());
                MD5 md5 = MD5.Create();
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(source);
                byte[] hash = md5.ComputeHash(bytes);

                char[] alphabet = new char[] { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };
                string lic = string.Empty;

                // Each MD5 byte yields two characters, high nibble first, mapped through the
                // 16-letter alphabet. That gives 32 characters with a dash after every four,
                // except at the end: 8 groups and 39 characters in all.
                for (int i = 0; i < 32; i++)
                {
                    // convert one character at a time, shifting or ANDing 4-bits to get the next character
                    lic += alphabet[(i % 2 == 0) ? (hash[i / 2] >> 4) : (hash[i / 2] & 0xf)];

                    // add separator every 4 chars
                    if (((i % 4) == 3) && (i != 31))
                        lic += "-";
                }
                // The comparison ignores the case of the supplied licence but not surrounding
                // spaces.
                if (lic == licence.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful", identity);
                    return true;
                }
                ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}", identity, licence, serial);
            }
            catch (Exception ex)
            {
                // A null identity, key or licence ends up here and is logged as a failed
                // verification.
                ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}: {3}", identity, licence, serial, ex.Message);
            }

            return false;
        }
    }
}
