/*
 * Drops every character that Char.IsControl reports, e.g. "A\tB" becomes "AB"; the remaining
 * characters keep their order.
 */
using System;

namespace DrasaNor
{
    public static class StringExtensions
    {
        public static string RemoveNonPrintableCharacters(this string str)
        {
            string txt = "";
            foreach (char x in str)
            {
                if (!Char.IsControl(x))
                    txt += x.ToString();
            }

            return txt;
        }
    }
}
