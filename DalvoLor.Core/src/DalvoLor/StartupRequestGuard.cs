using System.Collections.Generic;
using System.Text;

namespace DalvoLor
{
    public static class StartupRequestGuard
    {
        /// <summary>
        /// Splits a command line by the Windows argv rules: spaces and tabs separate tokens outside
        /// quotes; 2n backslashes before a quote give n backslashes and the quote opens or closes
        /// quoting, 2n+1 give n backslashes and a literal quote; other backslashes stay as written.
        /// "" is an empty token.
        /// </summary>
        public static IEnumerable<string> ParseTokens(string commandLine)
        {
            var token = new StringBuilder(); bool quoted = false, started = false; int backslashes = 0;
            foreach (char character in commandLine)
            {
                if (character == '\\') { backslashes++; started = true; continue; }
                if (character == '"')
                {
                    token.Append('\\', backslashes / 2); if (backslashes % 2 == 1) token.Append('"'); else quoted = !quoted;
                    backslashes = 0; started = true; continue;
                }
                token.Append('\\', backslashes); backslashes = 0;
                if (!quoted && (character == ' ' || character == '\t')) { if (started) yield return token.ToString(); token.Clear(); started = false; continue; }
                token.Append(character); started = true;
            }
            token.Append('\\', backslashes);
            if (started) yield return token.ToString();
        }
    }
}
