/*
 * Splits a comma-separated key=value string, such as a certificate subject, into a dictionary and
 * reads common fields from it. parse hides doubled quotes behind \x07, turns commas outside quotes
 * into tabs and splits on tab and NUL; unescape then restores each hidden pair as one quote and
 * strips the enclosing quotes. The get* helpers look keys up and return "" when a key is absent.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CourierUpdater
{
    public class CertParser
    {
        /// <summary>
        /// Strips the outer quotes only when the value starts with a quote and is longer than two
        /// characters; "\"Acme, Ltd\"" becomes Acme, Ltd.
        /// </summary>
        static string unescape(string s)
        {
            s = s.Replace('\x07', '\"');
            if (s.Length>2 && s[0]=='\"')
            {
                s = s.Substring(1, s.Length - 2);
            }
            return s;
        }

        public static Dictionary<string, string> parse(string rawinfo)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();

            rawinfo = rawinfo.Replace("\"\"", "\x07"); // replace double quote with unused char

            // Doubled quotes are already hidden, so only enclosing quotes toggle this; in O="A,
            // B", CN=X only the comma before CN becomes a tab.
            bool inquote = false;
            StringBuilder sb = new StringBuilder(rawinfo);
            for (int i=0; i<sb.Length; ++i)
            {
                char c = sb[i];
                if (c=='\"')
                {
                    inquote = !inquote;
                }
                else if (!inquote && c==',')
                {
                    sb[i] = '\t'; // replace non-quoted comma with (hopefully) unused char
                }
            }

            rawinfo = sb.ToString();

            foreach (string part in rawinfo.Split('\t', '\0'))
            {
                // Splits at the first '=', so a value may contain '='; parts with no '=', or with
                // it first or last, are dropped.
                int i = part.IndexOf('=');
                if (i>0 && i != (part.Length-1))
                {
                    string key = part.Substring(0, i).Trim();
                    string val = unescape(part.Substring(i + 1)).Trim();
                    // On duplicate keys the first occurrence wins; keys are compared
                    // case-sensitively.
                    if (!res.ContainsKey(key))
                    {
                        res.Add(key, val);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Uses SN and G joined by a space, so SN=Ivanov, G=Ivan gives "Ivanov Ivan"; without SN it
        /// falls back to CN, and to "" if that is missing too.
        /// </summary>
        public static string getName(Dictionary<string, string> info)
        {
            string name = "";

            if (info.ContainsKey("SN"))
            {
                string surname;
                info.TryGetValue("SN", out surname);
                string givenname;
                if (!info.TryGetValue("G", out givenname))
                {
                    givenname = "";
                }
                name = (surname + " " + givenname).Trim();
            }
            else
            {
                info.TryGetValue("CN", out name);
            }

            return (name==null) ? "" : name;
        }

        /// <summary>
        /// TryGetValue sets the out value to null on a miss, hence the null check.
        /// </summary>
        public static string getCompany(Dictionary<string, string> info)
        {
            string company = "";
            info.TryGetValue("O", out company);
            return (company==null) ? "" : company;
        }

        public static string getEmail(Dictionary<string, string> info)
        {
            string email = "";
            info.TryGetValue("E", out email);
            return (email==null) ? "" : email;
        }

        public static string getTitle(Dictionary<string, string> info)
        {
            string title = "";
            info.TryGetValue("T", out title);
            return (title==null) ? "" : title;
        }
    }
}
