/*
 * Holds an installer path containing a placeholder and produces concrete paths by putting a token
 * in its place. The constructor checks the template once, so every instance is known to contain
 * its placeholder. After that, GetInstallerPathWithRealToken only has to check the token.
 */
using System;

namespace ELLEDEX.Monitor.Common.Types
{
    public class InstallerPathTemplate
    {
        readonly string _pathWithTokenPlaceholder;
        readonly string _tokenPlaceholder;

        public InstallerPathTemplate(string pathWithTokenPlaceholder, string tokenPlaceholder)
        {
            CheckInstallerPathTemplate(pathWithTokenPlaceholder, tokenPlaceholder);
            _pathWithTokenPlaceholder = pathWithTokenPlaceholder;
            _tokenPlaceholder = tokenPlaceholder;
        }

        private string GetPathWithTokenPlaceholder()
        {
            return _pathWithTokenPlaceholder;
        }

        private string GetTokenPlaceholder()
        {
            return _tokenPlaceholder;
        }

        private void CheckInstallerPathTemplate(string pathWithTokenPlaceholder, string tokenPlaceholder)
        {
            if (string.IsNullOrEmpty(pathWithTokenPlaceholder))
            {
                throw new ArgumentNullException("The installer path is required");
            }

            if (string.IsNullOrEmpty(tokenPlaceholder))
            {
                throw new ArgumentNullException("The token placeholder is require");
            }

            // Contains is an ordinal, case-sensitive match, so a placeholder that differs only in
            // case is rejected.
            if (!pathWithTokenPlaceholder.Contains(tokenPlaceholder))
            {
                throw new Exception($"Installer path template '{pathWithTokenPlaceholder}' does not contain token placeholder '{tokenPlaceholder}'.");
            }
        }

        public string GetInstallerPathWithRealToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentNullException("The token is required");
            }

            // Replace swaps every occurrence; for example, template /inst/{T}/setup with
            // placeholder {T} and token ab7 gives /inst/ab7/setup.
            return GetPathWithTokenPlaceholder().Replace(GetTokenPlaceholder(), token);
        }
    }
}
