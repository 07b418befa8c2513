/*
 * Checks a candidate password against a fixed policy and reports whether the password breaks it.
 * ValidatePasswordPolicy runs its checks in a fixed order: not blank, lower case, upper case,
 * length, digit, special character, and finally the sequence rule in
 * IsViolatePasswordSequencePolicy. It logs the message for the first check that fails and stops
 * there. The result is true when the policy is violated and false when the password passes.
 */
using System.Text.RegularExpressions;
using Bis.Core;

namespace BisClientProxyWcfServer
{
    /// <summary>
    /// Password policy validator class
    /// </summary>
    internal class PasswordPolicyValidator
    {
        /// <summary>
        /// Number of consecutive +1 or -1 steps between neighbouring characters that counts as a
        /// violation; three steps span four characters, so abcd fails and abc does not.
        /// </summary>
        private const int ALLOWED_SEQUENCE_COUNT = 3;

        /// <summary>
        /// Method to validate password policy fom given passwod
        /// </summary>
        /// <param name="password"></param>
        /// <returns>True if policy violated otherwise else</returns>
        internal static bool ValidatePasswordPolicy(string password)
        {
            bool isPasswordPolicyViolated = false;
            Regex hasLowerCase = new Regex(@"[a-z]+");
            Regex hasUpperCase = new Regex(@"[A-Z]+");
            // The dot does not match a newline, so the eight characters must stand on one line.
            Regex hasMinimum8Chars = new Regex(@".{8,}");
            Regex hasDigit = new Regex(@"[0-9]+");
            Regex hasSpecialChar = new Regex(@"[`!@#$%^&*()_?>/<;:+-.,]");

            // This check comes first so the later IsMatch calls never receive null, which
            // Regex.IsMatch rejects with an exception.
            if (string.IsNullOrWhiteSpace(password))
            {
                BisLogger.Instance.WriteNormal("Password should not be null, empty, or consists only of white-space characters");
                isPasswordPolicyViolated = true;
            }
            else if (!hasLowerCase.IsMatch(password))
            {
                BisLogger.Instance.WriteNormal("Password should contain at least one lower case letter.");
                isPasswordPolicyViolated = true;
            }
            else if (!hasUpperCase.IsMatch(password))
            {
                BisLogger.Instance.WriteNormal("Password should contain at least one upper case letter.");
                isPasswordPolicyViolated = true;
            }
            else if (!hasMinimum8Chars.IsMatch(password))
            {
                BisLogger.Instance.WriteNormal("Password should contain at least 8 characters in total.");
                isPasswordPolicyViolated = true;
            }
            else if (!hasDigit.IsMatch(password))
            {
                BisLogger.Instance.WriteNormal("Password should contain at least one decimal digit.");
                isPasswordPolicyViolated = true;
            }
            else if (!hasSpecialChar.IsMatch(password))
            {
                BisLogger.Instance.WriteNormal("Password should contain at least one of the following special character `!@#$%^&*()_?>/<;:+-.,");
                isPasswordPolicyViolated = true;
            }
            else if (IsViolatePasswordSequencePolicy(password))
            {
                // Reached only when every earlier check has passed.
                BisLogger.Instance.WriteNormal("No upward or downward sequence of more than 3 alphanumeric characters e.g. aBcd, 2345, ZyXw.");
                isPasswordPolicyViolated = true;
            }

            return isPasswordPolicyViolated;
        }

        /// <summary>
        /// Method to validate the sequence restriction from given password.
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        private static bool IsViolatePasswordSequencePolicy(string password)
        {
            bool isPasswordSequencePolicyViolated = false;
            Regex extractSequence = new Regex(@"[[A-Za-z]{4,}|\d{4,}");

            // Lowercasing first lets mixed case such as ZyXw be compared as zyxw, so case never
            // breaks a sequence.
            foreach (Match match in extractSequence.Matches(password.ToLower()))
            {
                string sequence = match.Value;
                // Counters start at zero for each match, so a sequence never carries over from one
                // match into the next.
                int downwardSequenceCount = 0;
                int upwardSequenceCount = 0;
                for (int i = 0; i <= sequence.Length - 2; i++)
                {
                    // Characters are compared by code value: in dcba, d minus 1 equals c, so the
                    // downward count rises. A step in one direction clears the other counter, and
                    // any other pair clears both.
                    if ((sequence[i] - 1) == sequence[i + 1])
                    {
                        downwardSequenceCount += 1;
                        upwardSequenceCount = 0;
                    }
                    else if ((sequence[i] + 1) == sequence[i + 1])
                    {
                        upwardSequenceCount += 1;
                        downwardSequenceCount = 0;
                    }
                    else
                    {
                        downwardSequenceCount = 0;
                        upwardSequenceCount = 0;
                    }

                    // For 2345 the steps 2 to 3, 3 to 4 and 4 to 5 give upward counts 1, 2 and 3,
                    // and reaching 3 sets the flag. The break leaves only this match's loop, and
                    // the flag stays set for any remaining matches.
                    if (downwardSequenceCount == ALLOWED_SEQUENCE_COUNT || upwardSequenceCount == ALLOWED_SEQUENCE_COUNT)
                    {
                        isPasswordSequencePolicyViolated = true;
                        break;
                    }
                }
            }

            return isPasswordSequencePolicyViolated;
        }
    }
}
