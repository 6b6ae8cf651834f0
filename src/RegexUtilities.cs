using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace EasyEmailForMandrill
{
    /// <summary>
    /// Holds state in the invalid field between calls, so one instance should not be shared across
    /// threads.
    /// </summary>
    internal class RegexUtilities
    {
        bool invalid = false;


        /// <summary>
        /// Validates an Email address, both prior to and post UTF8 encoding for the domain part
        /// </summary>
        /// <param name="strIn">Email address to be validated</param>
        /// <returns>True if valid</returns>
        internal bool IsValidEmail(string strIn)
        {
            // Return true if strIn is in valid email format.
            invalid = false;
            // Null or empty input returns false before any regex runs.
            if (String.IsNullOrEmpty(strIn))
                return false;

            // Use IdnMapping class to convert Unicode domain names.
            strIn = Regex.Replace(strIn, @"(@)(.+)$",
                                      new MatchEvaluator(this.DomainMapper));
            // Set by DomainMapper when IdnMapping rejects the domain, for example an empty label,
            // so such an address fails even if it would match the pattern.
            if (invalid)
                return false;

            // Return true if strIn is in valid e-mail format.
            return Regex.IsMatch(strIn,
                   @"^([\w-]+(?:\.[\w-]+)*)@((?:[\w-]+\.)*\w[\w-]{0,66})\.([a-z]{2,6}(?:\.[a-z]{2})?)$",
                   RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Maps a non-latin based domain to Latin Encoding, thereby allowing processing in System.Net.Mail, which does not accept UTF8.
        /// The sender of the email does not see this converted result.
        /// </summary>
        /// <param name="match">The Regex match, usually that is not in the correct encoding for System.Net.Mail</param>
        /// <returns>A string for direct replacement, a Latin encoded domain in most cases</returns>
        private string DomainMapper(Match match)
        {
            // IdnMapping class with default property values.
            IdnMapping idn = new IdnMapping();

            // Group 2 is everything after the first @, so an address holding two @ characters
            // passes the rest to GetAscii.
            string domainName = match.Groups[2].Value;
            try
            {
                domainName = idn.GetAscii(domainName);
            }
            catch (ArgumentException)
            {
                invalid = true;
            }
            // Group 1 is the @ itself, so the result is "@" followed by the ASCII form of the
            // domain.
            return match.Groups[1].Value + domainName;
        }
    }


}
