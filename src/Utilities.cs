using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;

namespace EasyEmailForMandrill
{
    /// <summary>
    /// Utilities for dealing with non specific actions
    /// </summary>
    public static class Utilities
    {

        /// <summary>
        /// Gets the default from address when no sender can be found
        /// </summary>
        /// <returns>Returns a string containing the email</returns>
        internal static string GetDefaultFrom()
        {

            // AppSettings returns null for a missing key, so ToString throws and the catch reports
            // the missing EE.DefaultFrom.
            try
            {
                //Return the value stored in the configuration file, which should have validated upon password, but wrapped just in case
                return ConfigurationManager.AppSettings["EE.DefaultFrom"].ToString();
            }
            catch (Exception)
            {
                //Return an information message if the defaultFrom is not in the config file.
                throw new Exception("There was an error whilst sending an email, the default from element was not defined. Please add a 'EE.DefaultFrom' key into the appSettings section of the web.config");
            }
        }

        /// <summary>
        /// Returns a failure from one of the subclasses
        /// </summary>
        /// <param name="message">The message associated with the action taking place</param>
        /// <param name="exception">The exception in which caused failure, taken from the catch method</param>
        /// <returns>An instance of an EasyEmailResponse indicating that the action failed</returns>
        internal static EasyEmailResponse ReturnFailure(string message, Exception exception)
        {
            // Counts are forced to zero whatever was attempted, and exception must not be null or
            // formatting throws.
            EasyEmailResponse response = new EasyEmailResponse() { Errored = true, AllEmailsSent = false, NumberOfEmailsAttempted = 0, NumberOfEmailsSent = 0, Message = string.Format("There was a problem whilst {0}. Message: {1}", message, exception.Message) };
            return response;
        }


        /// <summary>
        /// Returns the outcome of an email respone to the calling program
        /// </summary>
        /// <param name="toSend">The number of email messages needing to be sent.</param>
        /// <param name="sent">The number of email messages successfully submitted.</param>
        /// <param name="failed">The number of email messages that failed.</param>
        /// <param name="emailFailures">If any exceptions were captured then they are listed here.</param>
        /// <param name="errored">Whether the send request itself (not number of failure and success) errored.</param>
        /// <returns>An instance of EasyEmailResponse with all suitable parameter values set</returns>
        internal static EasyEmailResponse ReturnOutcome(int toSend, int sent, int failed, List<EmailFailure> emailFailures, bool errored, List<EmailSuccess> emailSent)
        {
            // Fills RawResponse with a fixed placeholder text when no raw reply is available.
            return ReturnOutcome(toSend, sent, failed, emailFailures, errored, "No raw response.", emailSent);
        }

        internal static EasyEmailResponse ReturnOutcome(int toSend, int sent, int failed, List<EmailFailure> emailFailures, bool errored, string rawResponse, List<EmailSuccess> emailSent)
        {
            // AllEmailsSent compares only toSend and sent, so failed plays no part; zero to send
            // and zero sent reports true.
            EasyEmailResponse response = new EasyEmailResponse() { Errored = errored, EmailFailures = emailFailures, NumberOfEmailsAttempted = toSend, NumberOfEmailsFailed = failed, NumberOfEmailsSent = sent, AllEmailsSent = toSend == sent, Message = string.Format("Out of {0} emails to be sent {1} were sent and {2} failed.", toSend, sent, failed), RawResponse = rawResponse, EmailSent = emailSent };
            return response;
        }

        /// <summary>
        /// Translates the library EmailPriority enumeration into a system one
        /// </summary>
        internal static System.Net.Mail.MailPriority TranslatePriority(Constants.EmailPriority priority)
        {
            // Normal is the default, so any enum value other than High or Low maps to Normal.
            System.Net.Mail.MailPriority toReturn = System.Net.Mail.MailPriority.Normal;

            if (priority == Constants.EmailPriority.High)
            {
                toReturn = System.Net.Mail.MailPriority.High;
            }

            if (priority == Constants.EmailPriority.Low)
            {
                toReturn = System.Net.Mail.MailPriority.Low;
            }

            return toReturn;
        }


        /// <summary>
        /// Validates an email address, does not send the email
        /// </summary>
        /// <param name="emailAddress">An email address</param>
        /// <returns>True if valid</returns>
        public static bool ValidateEmailAddress(string emailAddress)
        {
            // A fresh instance per call keeps the invalid flag of RegexUtilities from leaking
            // between calls.
            RegexUtilities utility = new RegexUtilities();
            return utility.IsValidEmail(emailAddress);
        }

        /// <summary>
        /// Validates an email address before sending an internal email
        /// </summary>
        /// <param name="recipient">A recipient object</param>
        /// <returns>True if valid</returns>
        internal static bool ValidateEmailAddress_Internal(Recipient recipient)
        {

            // Validation only runs when EE.ValidateEmailAddresses is present and parses as true; a
            // missing key accepts every address.
            bool isValid = false;

            //Wrap in try catch to catch any appConfig exceptions
            try
            {
                //Check for key existence before checking for value
                if (ConfigurationManager.AppSettings["EE.ValidateEmailAddresses"] != null)
                {
                    // Convert.ToBoolean accepts only "True" or "False" in any case; any other
                    // value throws and is rewrapped below.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["EE.ValidateEmailAddresses"]))
                    {
                        isValid = Utilities.ValidateEmailAddress(recipient.EmailAddress);
                    }
                    else
                    {
                        isValid = true;
                    }
                }
                else
                {
                    isValid = true;
                }

            }
            catch (Exception exception)
            {
                throw new Exception("There was a problem whilst validating the email address. This is commonly caused by the format of the EE.ValidateEmailAddresses appConfig value. Message: " + exception.Message);
            }




            // Never returns false: an invalid address throws, so callers either get true or an
            // exception.
            if (!isValid)
            {
                // Thrown outside the try so this message is not rewrapped as a configuration
                // error.
                throw new Exception(string.Format("There was a problem whilst validating the email address. Message: The email address {0} is invalid.", recipient.EmailAddress));
            }
            else
            {
                return isValid;
            }


        }

        /// <summary>
        /// Validates an email address before sending an internal email
        /// </summary>
        /// <param name="emailAddress">An email address</param>
        /// <returns>True if valid</returns>
        internal static bool ValidateEmailAddress_Internal(string emailAddress)
        {

            // Same rules as the Recipient overload, applied to a bare address string.
            bool isValid = false;

            //Wrap in try catch to catch any appConfig exceptions
            try
            {
                //Check for key existence before checking for value
                if (ConfigurationManager.AppSettings["EE.ValidateEmailAddresses"] != null)
                {
                    // Any value other than "true" or "false", ignoring case, throws
                    // FormatException and is reported as a configuration problem.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["EE.ValidateEmailAddresses"]))
                    {
                        isValid = Utilities.ValidateEmailAddress(emailAddress);
                    }
                    else
                    {
                        isValid = true;
                    }
                }
                else
                {
                    isValid = true;
                }

            }
            catch (Exception exception)
            {
                throw new Exception("There was a problem whilst validating the email address. This is commonly caused by the format of the EE.ValidateEmailAddresses appConfig value. Message: " + exception.Message);
            }




            // An invalid address throws rather than returning false.
            if (!isValid)
            {
                throw new Exception(string.Format("There was a problem whilst validating the email address. Message: The email address {0} is invalid.", emailAddress));
            }
            else
            {
                return isValid;
            }


        }


        /// <summary>
        /// Validates MULTIPLE email addresses, does not send the email
        /// </summary>
        /// <param name="emailAddresses">A list of email addresses</param>
        /// <returns>True if valid</returns>
        public static bool ValidateEmailAddresses(List<string> emailAddresses)
        {
            // Checks every address regardless of the EE.ValidateEmailAddresses setting, and an
            // empty list returns true.
            bool toReturn = false;
            bool foundInvalid = false;
            StringBuilder invalidAddresses = new StringBuilder();

            try
            {
                // A null list throws here and is rewrapped in the catch below.
                foreach (string emailAddress in emailAddresses)
                {
                    if (!ValidateEmailAddress(emailAddress))
                    {
                        foundInvalid = true;

                        // The collected invalid addresses are built but never placed in the result
                        // or an exception; only the boolean reaches the caller.
                        if (string.IsNullOrEmpty(invalidAddresses.ToString()))
                        {
                            invalidAddresses.Append(string.Format("'{0}'", emailAddress));
                        }
                        else
                        {
                            invalidAddresses.Append(string.Format(", '{0}'", emailAddress));
                        }
                    }
                }

                toReturn = !foundInvalid;

            }
            catch (Exception exception)
            {
                throw new Exception("There was a problem whilst validating the email address. Message: " + exception.Message);
            }

            return toReturn;

        }


        /// <summary>
        /// Returns true without checking anything when the setting is missing or false; otherwise
        /// every recipient is checked before throwing once.
        /// </summary>
        internal static bool ValidateEmailAddresses_Internal(List<Recipient> recipients)
        {
            bool toReturn = false;
            bool foundInvalid = false;
            int invalidCount = 0;
            StringBuilder invalidAddresses = new StringBuilder();

            //Wrap in try catch to catch any appConfig exceptions
            try
            {
                //Check for key existence before checking for value
                if (ConfigurationManager.AppSettings["EE.ValidateEmailAddresses"] != null)
                {
                    if (!Convert.ToBoolean(ConfigurationManager.AppSettings["EE.ValidateEmailAddresses"]))
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }



                // All recipients are checked so the exception names every invalid address, not
                // only the first.
                foreach (Recipient recipient in recipients)
                {
                    if (!ValidateEmailAddress(recipient.EmailAddress))
                    {
                        foundInvalid = true;
                        invalidCount++;
                        // Quotes each address and separates with ", ", e.g. 'a@x', 'b@y'.
                        if (string.IsNullOrEmpty(invalidAddresses.ToString()))
                        {
                            invalidAddresses.Append(string.Format("'{0}'", recipient.EmailAddress));
                        }
                        else
                        {
                            invalidAddresses.Append(string.Format(", '{0}'", recipient.EmailAddress));
                        }
                    }
                }

                toReturn = !foundInvalid;

            }
            catch (Exception exception)
            {
                throw new Exception("There was a problem whilst validating the email address. This is commonly caused by the format of the EE.ValidateEmailAddresses appConfig value. Message: " + exception.Message);
            }

            if (!toReturn)
            {
                // Singular or plural wording depends only on how many addresses failed.
                if (invalidCount == 1)
                {
                    throw new Exception(string.Format("There was a problem whilst validating the email address. Message: The email address {0} is invalid.", invalidAddresses.ToString()));
                }
                else
                {
                    throw new Exception(string.Format("There was a problem whilst validating the email address. Message: The email addresses {0} are invalid.", invalidAddresses.ToString()));
                }
            }
            else
            {
                return toReturn;
            }
        }

        /// <summary>
        /// String-list twin of the Recipient overload, with the same setting rules and the same
        /// single combined exception.
        /// </summary>
        internal static bool ValidateEmailAddresses_Internal(List<string> emailAddresses)
        {
            bool toReturn = false;
            bool foundInvalid = false;
            int invalidCount = 0;
            StringBuilder invalidAddresses = new StringBuilder();

            //Wrap in try catch to catch any appConfig exceptions
            try
            {
                //Check for key existence before checking for value
                if (ConfigurationManager.AppSettings["EE.ValidateEmailAddresses"] != null)
                {
                    if (!Convert.ToBoolean(ConfigurationManager.AppSettings["EE.ValidateEmailAddresses"]))
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }



                // The scan stays inside the try, so a null entry list is reported as a
                // configuration problem.
                foreach (string emailAddress in emailAddresses)
                {
                    if (!ValidateEmailAddress(emailAddress))
                    {
                        foundInvalid = true;
                        invalidCount++;
                        if (string.IsNullOrEmpty(invalidAddresses.ToString()))
                        {
                            invalidAddresses.Append(string.Format("'{0}'", emailAddress));
                        }
                        else
                        {
                            invalidAddresses.Append(string.Format(", '{0}'", emailAddress));
                        }
                    }
                }

                toReturn = !foundInvalid;

            }
            catch (Exception exception)
            {
                throw new Exception("There was a problem whilst validating the email address. This is commonly caused by the format of the EE.ValidateEmailAddresses appConfig value. Message: " + exception.Message);
            }

            if (!toReturn)
            {
                if (invalidCount == 1)
                {
                    throw new Exception(string.Format("There was a problem whilst validating the email address. Message: The email address {0} is invalid.", invalidAddresses.ToString()));
                }
                else
                {
                    throw new Exception(string.Format("There was a problem whilst validating the email address. Message: The email addresses {0} are invalid.", invalidAddresses.ToString()));
                }
            }
            else
            {
                return toReturn;
            }
        }

        /// <summary>
        /// Returns true when no existing header shares the new name, ignoring case, so names like
        /// Reply-To and reply-to count as duplicates.
        /// </summary>
        internal static bool ValidateNewEmailHeader(this List<EmailHeader> currentHeaders, EmailHeader newEmailHeader)
        {
            bool toReturn = false;
            bool foundHeader = false;

            if (currentHeaders.Count > 0)
            {
                foreach (EmailHeader currentHeader in currentHeaders)
                {
                    // A header with a null Name in the list throws NullReferenceException here.
                    if (currentHeader.Name.Equals(newEmailHeader.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundHeader = true;
                    }
                }
            }

            if (!foundHeader)
            {
                toReturn = true;
            }


            return toReturn;
        }

        /// <summary>
        /// NameValueCollection.Add appends to an existing key instead of replacing, so duplicate
        /// names become one comma-joined value.
        /// </summary>
        internal static System.Collections.Specialized.NameValueCollection EmailHeaderListToNameValueCollection(this List<EmailHeader> headers)
        {
            System.Collections.Specialized.NameValueCollection toReturn = new System.Collections.Specialized.NameValueCollection();

            if (headers.Count > 0)
            {
                foreach (EmailHeader header in headers)
                {
                    toReturn.Add(header.Name, header.Content);
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Returns true when no global merge var has the same name, ignoring case.
        /// </summary>
        internal static bool ValidateNewGlobalMergeVar(this List<EasyEmailForMandrill.MergeVars.GlobalMergeVar> currentGlobalMergeVar, EasyEmailForMandrill.MergeVars.GlobalMergeVar newGlobalMergeVar)
        {
            bool toReturn = false;
            bool foundGlobalMergeVar = false;

            if (currentGlobalMergeVar.Count > 0)
            {
                foreach (EasyEmailForMandrill.MergeVars.GlobalMergeVar currentMergeVar in currentGlobalMergeVar)
                {
                    if (currentMergeVar.Name.Equals(newGlobalMergeVar.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundGlobalMergeVar = true;
                    }
                }
            }

            if (!foundGlobalMergeVar)
            {
                toReturn = true;
            }


            return toReturn;
        }

        /// <summary>
        /// Duplicates are matched on Recipient, not on name, so only one MergeVar per recipient is
        /// accepted.
        /// </summary>
        internal static bool ValidateNewMergeVar(this List<EasyEmailForMandrill.MergeVars.MergeVar> currentMergeVar, EasyEmailForMandrill.MergeVars.MergeVar newMergeVar)
        {
            bool toReturn = false;
            bool foundMergeVar = false;

            if (currentMergeVar.Count > 0)
            {
                foreach (EasyEmailForMandrill.MergeVars.MergeVar currentMerge in currentMergeVar)
                {
                    if (currentMerge.Recipient.Equals(newMergeVar.Recipient, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundMergeVar = true;
                    }
                }
            }

            if (!foundMergeVar)
            {
                toReturn = true;
            }


            return toReturn;
        }

    }
}
