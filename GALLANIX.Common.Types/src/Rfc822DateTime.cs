using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Parses dates written in many RFC 822 variants into UTC values and formats UTC values back.
    /// </summary>
    public class Rfc822DateTime
    {

        /// <summary>
        /// RFC 822
        /// DateTime format string for ToString()
        /// </summary>
        public static string Rfc822DateTimeFormat
        {
            // K writes "Z" for a Utc value, e.g. "Mon, 01 Jan 2001 00:00:08 Z".
            get { return "ddd, dd MMM yyyy HH:mm:ss K"; }
        }

        /// <summary>
        /// Fallback pattern. Group 2 holds the core "day month year time[.fraction] zone" and skips
        /// a leading day name and a trailing comment. The zone here must be a four-digit number
        /// with an optional sign.
        /// </summary>
        static readonly Regex _DateExtractionRegex =
            new Regex( "^([a-zA-Z]+,[ ]+)?(\\d{1,2}[ ]+[a-zA-Z]+[ ]+\\d{4}[ ]+\\d{1,2}:\\d{1,2}:\\d{1,2}(\\.\\d+)?[ ]+(\\+|\\-)?\\d{4})([ ]+\\(.*\\))?[ ]?$", RegexOptions.Compiled );

        /// <summary>
        /// Guards the one-time build of _formats.
        /// </summary>
        static readonly object _formatLock = new object();

        // these define the building blocks used to create custom format strings
        // through permutation
        static string[] _dow = new string[] { "ddd" };
        static string[] _day = new string[] { "d", "dd" };
        static string[] _mon = new string[] { "MMM" };
        static string[] _year = new string[] { "yy", "yyyy" };
        static string[] _hour = new string[] { "H", "HH" };
        static string[] _min = new string[] { "mm", "m" };
        static string[] _sec = new string[] { "ss", "s" };
        /// <summary>
        /// Allows one to seven fraction digits; seven is the finest precision DateTime formats
        /// support.
        /// </summary>
        static string[] _ms = new string[] { "f", "ff", "fff", "ffff", "fffff", "ffffff", "fffffff" };
        static string[] _tz = new string[] { "zz", "zzzz" };

        // range of format strings against which incoming datetimes will be
        // compared using DateTime.TryParseExact
        static string[] _formats;

        /// <summary>
        /// The array is built on first use, and later reads return the same array without locking.
        /// The second null check inside the lock stops two threads that both saw null from building
        /// it twice.
        /// </summary>
        static string[] _rfc822DateTimePatterns
        {
            get
            {
                if (_formats == null)
                    lock (_formatLock)
                        if (_formats == null)
                            _formats = GenerateFormats();
                return _formats;
            }
        }

        /// <summary>
        /// Fills tmpl with every combination of one entry from each array, in array order. The
        /// count is the product of the array lengths, so the first template in GenerateFormats
        /// gives 2^6 × 7 = 448 formats.
        /// </summary>
        static List<string> PermuteFormat(string tmpl, params string[][] vars)
        {
            List<string> ptrns = new List<string>();
            List<string> fmts = new List<string>();
            // Declared null first so the lambda can call itself.
            Action<int> permute = null;
            permute = (i) =>
            {
                if (i == vars.Length)
                {
                    fmts.Add(String.Format(tmpl, ptrns.ToArray()));
                }
                else foreach (var f in vars[i])
                    {
                        ptrns.Add(f);
                        permute(i + 1);
                    }
                // On return, drops the entry the caller pushed before this call, so each level i
                // starts with exactly i entries. At the top level the list is already empty.
                if (ptrns.Count > 0)
                    ptrns.RemoveAt(ptrns.Count - 1);
            };
            permute(0);
            return fmts;
        }

        /// <summary>
        /// Quoted ',' ':' and '.' in the templates match those characters literally. Every variant
        /// uses single spaces, which is why TryParse collapses whitespace first.
        /// </summary>
        static string[] GenerateFormats()
        {
            List<string> fmts = new List<string>();
            // standard format: "Mon, 01 Jan 2001 00:00:08.0000000 +00:00"
            fmts.AddRange(PermuteFormat(@"{0}',' {1} {2} {3} {4}':'{5}':'{6}'.'{7} {8}", _dow, _day, _mon, _year, _hour, _min, _sec, _ms, _tz));
            // no MS: "Mon, 01 Jan 2001 00:00:08 +00:00"
            fmts.AddRange(PermuteFormat(@"{0}',' {1} {2} {3} {4}':'{5}':'{6} {7}", _dow, _day, _mon, _year, _hour, _min, _sec, _tz));
            // glue month and year: "Mon, 01 Jan2001 00:00:08 +00:00"
            fmts.AddRange(PermuteFormat(@"{0}',' {1} {2}{3} {4}':'{5}':'{6} {7}", _dow, _day, _mon, _year, _hour, _min, _sec, _tz));
            // glue day of month and month: "Mon, 01Jan 2001 00:00:08 +00:00"
            fmts.AddRange(PermuteFormat(@"{0}',' {1}{2} {3} {4}':'{5}':'{6} {7}", _dow, _day, _mon, _year, _hour, _min, _sec, _tz));
            // no space between day of week and day of month: "Mon,01 Jan 2001 00:00:08 +00:00"
            fmts.AddRange(PermuteFormat(@"{0}','{1} {2} {3} {4}':'{5}':'{6} {7}", _dow, _day, _mon, _year, _hour, _min, _sec, _tz));
            // glue year and hour: "Mon, 01 Jan 200100:00:08 +00:00"
            fmts.AddRange(PermuteFormat(@"{0}',' {1} {2} {3}{4}':'{5}':'{6} {7}", _dow, _day, _mon, _year, _hour, _min, _sec, _tz));
            // no tz space: "Mon, 01 Jan 2001 00:00:08+00:00"
            fmts.AddRange(PermuteFormat(@"{0}',' {1} {2} {3} {4}':'{5}':'{6}{7}", _dow, _day, _mon, _year, _hour, _min, _sec, _tz));
            // no seconds: "Mon, 01 Jan 2001 00:00 +00:00"
            fmts.AddRange(PermuteFormat(@"{0}',' {1} {2} {3} {4}':'{5} {6}", _dow, _day, _mon, _year, _hour, _min, _tz));
            // no DOW: "01 Jan 2001 00:00:08.0000000 +00:00"
            fmts.AddRange(PermuteFormat(@"{0} {1} {2} {3}':'{4}':'{5}'.'{6} {7}", _day, _mon, _year, _hour, _min, _sec, _ms, _tz));
            // no DOW or MS: "01 Jan 2001 00:00:08 +00:00"
            fmts.AddRange(PermuteFormat(@"{0} {1} {2} {3}':'{4}':'{5} {6}", _day, _mon, _year, _hour, _min, _sec, _tz));
            // no DOW, MS or seconds: "01 Jan 2001 00:00 +00:00"
            fmts.AddRange(PermuteFormat(@"{0} {1} {2} {3}':'{4} {5}", _day, _mon, _year, _hour, _min, _tz));
            // no TZ: 01 Jan 2001 00:00:08
            fmts.AddRange(PermuteFormat(@"{0} {1} {2} {3}':'{4}':'{5}", _day, _mon, _year, _hour, _min, _sec));
            // no TZ, seconds or DOW: 01 Jan 2001 00:00
            fmts.AddRange(PermuteFormat(@"{0} {1} {2} {3}':'{4}", _day, _mon, _year, _hour, _min));
            // unix-like date format without zone: Mon Jan 01 00:00:08 2001
            fmts.AddRange(PermuteFormat(@"{0} {1} {2} {3}':'{4}':'{5} {6}", _dow, _mon, _day, _hour, _min, _sec, _year));

            // all of the above constructed formats are for parsing date
            // strings in "invariant localization:" i.e. the string can be
            // almost any localization with as long as the day and month
            // names are in English and neither the year nor time is local
            // specific.  The additions made by the RFC822 formats are:
            //   - days of week and day of month can be assimilated together
            //     () + additional space
            //
            //   - timezones are "zones" in the RFC822 sense which may be
            //     additonal TLAs, or literal GMT offsets in the conventional
            //     +hh:mm and -hhmm
            //
            //   - input maybe in strict RFC822 which includes GMT literals
            //     i.e. GMT-0800

            fmts.Add("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK");
            // The universal sortable pattern ends in a literal 'Z'. The sortable pattern below it
            // carries no zone.
            fmts.Add(DateTimeFormatInfo.InvariantInfo.UniversalSortableDateTimePattern);
            fmts.Add(DateTimeFormatInfo.InvariantInfo.SortableDateTimePattern);

            return fmts.ToArray();
        }

        /// <summary>
        /// Rewrites zone tokens into numeric offsets: "+05:30" becomes "+0530" and "GMT-0800"
        /// becomes "-0800". A token whose letters and digits equal a key of ICANN.TimeZones,
        /// ignoring case, is replaced by that key's value. Empty input throws.
        /// </summary>
        static string ConvertZoneToLocalDifferential(string s)
        {
            if (String.IsNullOrEmpty(s))
                throw new ArgumentNullException("s");

            string[] bits = s.Split(' ');

            for (var i = 0; i < bits.Length; i++)
            {
                char[] chars = bits[i].ToCharArray();
                // alphanum comes from the untouched token with punctuation removed, so punctuation
                // around a zone name does not stop the match.
                chars = Array.FindAll(chars, (c) => Char.IsLetterOrDigit(c));
                string alphanum = new string(chars);

                if (bits[i].StartsWith("+") || bits[i].StartsWith("-"))
                    bits[i] = bits[i].Replace(":", string.Empty);
                if (bits[i].StartsWith("GMT-") || bits[i].StartsWith("GMT+") || bits[i].StartsWith("UTC-") || bits[i].StartsWith("UTC+"))
                {
                    bits[i] = bits[i].Substring(3);
                }
                else
                {
                    foreach (string tz in ICANN.TimeZones.Keys)
                    {
                        if (alphanum.Equals(tz, StringComparison.OrdinalIgnoreCase))
                            bits[i] = ICANN.TimeZones[tz];
                    }
                }
            }

            // Any token equal to an earlier one is dropped, not only zone tokens. A named zone
            // that maps to an offset already present therefore appears once.
            return string.Join(" ", bits.Distinct());
        }

        /// <summary>
        /// Throws ArgumentNullException for null or empty input, and FormatException when no format
        /// matches.
        /// </summary>
        public static DateTime Parse(string s)
        {
            if (String.IsNullOrEmpty(s))
                throw new ArgumentNullException("s");

            DateTime? result;
            if (TryParse(s, out result))
                return result.Value;
            throw new FormatException(String.Format("{0} is not a valid RFC 822 string representation of a date and time.", s));
        }

        /// <summary>
        /// Throws on null or empty input instead of returning false. Whitespace-only input returns
        /// false.
        /// </summary>
        public static bool TryParse(string s, out DateTime? result)
        {
            if (String.IsNullOrEmpty(s))
                throw new ArgumentNullException("s");

            bool success = false;
            result = default(DateTime?);

            // Parentheses are removed but their text is kept, so a zone name written as a comment
            // becomes a plain token the zone step can map. Runs of whitespace become one space
            // because the zone step splits on single spaces and every format expects one.
            string attempt = s.Replace("(", string.Empty).Replace(")", string.Empty).Trim();
            attempt = Regex.Replace(attempt, @"[\s]+", " ");

            if (String.IsNullOrEmpty(attempt))
                return false;

            DateTime stamp;
            // With AdjustToUniversal, an offset in the input is applied to reach UTC. SpecifyKind
            // then marks every result Utc, so ToString accepts it.
            if (DateTime.TryParseExact(ConvertZoneToLocalDifferential(attempt), _rfc822DateTimePatterns, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal, out stamp))
            {
                result = DateTime.SpecifyKind(stamp, DateTimeKind.Utc);
                success = true;
            }
            else
            {
                // Second try on regex group 2 only: the core date and numeric zone, without a
                // leading day name or a trailing comment.
                MatchCollection matches = _DateExtractionRegex.Matches(Regex.Replace(s.Trim(), @"[\s]+", " "));
                if (matches.Count > 0)
                {
                    attempt = matches[0].Groups[2].Value;
                    if (DateTime.TryParseExact(ConvertZoneToLocalDifferential(attempt), _rfc822DateTimePatterns, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal, out stamp))
                    {
                        result = DateTime.SpecifyKind(stamp, DateTimeKind.Utc);
                        success = true;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Returns a string representation of the UTC date or time according
        /// to the RFC-822 Standard
        /// </summary>
        /// <param name="utcDateTime">Must be of kind UTC</param>
        /// <returns></returns>
        public static string ToString(DateTime utcDateTime)
        {
            // Local and Unspecified values are rejected; call ToUniversalTime first.
            if (utcDateTime.Kind != DateTimeKind.Utc)
                throw new ArgumentException("utcDateTime");
            return utcDateTime.ToString(Rfc822DateTimeFormat, DateTimeFormatInfo.InvariantInfo);
        }
    }
}
