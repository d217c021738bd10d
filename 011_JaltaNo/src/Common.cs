/*
 * Expands brace-wrapped date patterns in a log path, such as {yyyy} or {MM}, by formatting the
 * current local time with each pattern under the invariant culture and putting the result in
 * place; null or empty input comes back unchanged.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JaltaNo
{
    class Common
    {
        /// <summary>
        /// Evaluate log path from parameter
        /// </summary>
        public static string EvaluatePath(string logPath)
        {
            if (!String.IsNullOrEmpty(logPath))
            {
                //log path e.g. log_{yyyy}_{MM}_{dd}/Log_{yyyy}_{MM}_{dd}.xml
                MatchCollection matches = Regex.Matches(logPath, "{(?<expr>\\D+?)}");
                // The lazy non-digit match means a placeholder holding any digit stays literal.
                foreach (Match item in matches)
                {
                    if (item.Success)
                    {
                        string expr = item.Groups["expr"].Value;
                        if (!String.IsNullOrEmpty(expr))
                        {
                            try
                            {
                                // A pattern that makes ToString throw is skipped by the empty
                                // catch, leaving its placeholder as written.
                                string val = DateTime.Now.ToString(expr, CultureInfo.InvariantCulture);
                                // Replace swaps every copy of this placeholder at once, so a
                                // repeated one is already gone when its later match comes round.
                                logPath = logPath.Replace(String.Format("{{{0}}}", expr), val);

                            }
                            catch
                            { }
                        }
                    }
                }
            }
            return logPath;
        }
    }
}
