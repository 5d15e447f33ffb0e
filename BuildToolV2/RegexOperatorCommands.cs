/*
 * Wraps case-insensitive regular expression matching for text and for WPF button names. RegexText
 * yields the first match and RegexTextAndReturnList the distinct matches; the other methods build
 * on RegexText to trim or remove that match.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace BuildToolV2
{
    public class RegexOperatorCommands
    {
        public string RegexText(string regularExpression, string originalText)
        {
            string returnValue = "";
            Regex rgx = new Regex(regularExpression, RegexOptions.IgnoreCase);
            MatchCollection matches = rgx.Matches(originalText);

            foreach (Match match in matches)
            {
                // Returns inside the loop, so only the first match is used; with no match the
                // result is an empty string.
                return match.Value;
            }
            return returnValue;
        }

        public List<string> RegexTextAndReturnList(string regularExpression, string originalText)
        {

            List<string> returnValue = new List<string>();
            Regex rgx = new Regex(regularExpression, RegexOptions.IgnoreCase);
            MatchCollection matches = rgx.Matches(originalText);

            foreach (Match match in matches)
            {
                // Keeps the first occurrence of each value in match order; this check is
                // case-sensitive even though the matching is not.
                if (!returnValue.Contains(match.Value))
                    returnValue.Add(match.Value);
            }
            
            return returnValue;
        }
        
        public string RegexAndRemoveChar(string input, string regularExpression, char charToRemove)
        {
            string returnValue = RegexText(regularExpression, input);
            returnValue = returnValue.Trim(charToRemove);
            return returnValue;
        }

        public string RegexAndRemoveMatch(string input, string regularExpression)
        {
            string matched = RegexText(regularExpression, input);
            // With an empty match the input comes back unchanged, since String.Replace rejects an
            // empty old value; otherwise every occurrence of the matched text is removed.
            string returnValue = matched == "" ? input : input.Replace(matched,"");
            return returnValue;
        }

        public string RegexButtonNameToElement(Button button)
        {
            // \w includes the underscore, so a name A_B_C matches _B_C, which is trimmed to B_C.
            string returnValue = RegexAndRemoveChar(button.Name, @"(_\w+)", '_');
            return returnValue;
        }

        public string RegexButtonNameToParent(Button button)
        {
            // Greedy \w+ backtracks only as far as the last underscore, so A_B_C matches A_B_ and
            // yields A_B.
            string returnValue = RegexAndRemoveChar(button.Name, @"(\w+_)", '_');
            return returnValue;
        }
    }
}
