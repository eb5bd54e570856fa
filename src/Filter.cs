/*
 * Tidies model output for display and hides listed rough words. Clean strips markup, links, dashes
 * and control characters, collapses spacing and cuts long text near a sentence end. Hits counts,
 * and Mask stars out, the letter runs whose truncated hash is in Rough. Hash gives the shared form
 * that both of them rely on.
 */
using System;
using System.Collections.Generic;

namespace MidgardPlus.Minds
{
    /// <summary>What a model wrote, cleaned up before the game or anyone in it sees it.</summary>
    public static class Filter
    {
        /// <summary>Exact word separators. Never substring replacement: that corrupts ordinary village names.</summary>
        private static readonly System.Text.RegularExpressions.Regex Word =
            new System.Text.RegularExpressions.Regex("[\\p{L}]+",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Removes a link up to the next whitespace.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Link =
            new System.Text.RegularExpressions.Regex(@"(https?://|www\.)\S+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Removes angle-bracket tags of at most 40 inner characters, so a longer bracketed span is
        /// kept.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Markup =
            new System.Text.RegularExpressions.Regex(@"<[^<>]{0,40}>",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static readonly System.Text.RegularExpressions.Regex Spaces =
            new System.Text.RegularExpressions.Regex(@"\s+",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>Truncated SHA-256 of lowercased language words. Never stores a bare slur.</summary>
        private static readonly HashSet<string> Rough = new HashSet<string>(StringComparer.Ordinal)
        {
            "08a841e996781e9e","0ca7dfd364c6b744","0f28c4960d96647e","120f6e5b4ea32f65","158869a97379229b","1797cf7567224e99","1bc9c8ddd83611a8","1e3466f69607e122",
            "27641ba1ab98f836","28ec67bfcd9e143b","29d624c6602701b8","2df80a7748013cc5","2f5f6ce5ae30b54a","31506a8448a761a4","3c78a170a0cff3f5","42ba05a7e5e4944d",
            "45651f2cb0f1173a","489a845537412def","566f532d486c9477","58d9f197cdc1d982","5a9f0a1e29ac9b73","66a65afbf25fc4de","6ac3c336e4094835","6ada028b2d096d94",
            "6b9014b756df710c","6c00ca5b92f85fab","717164af499c2899","796e43a5a8cdb73b","7da8de70c0fb6880","84b0a3665c7d197e","85fc17f7069acd39","880e042d271f08cd",
            "8f5083e3e5c7dc89","8fcdc6287be29b5f","96bd12bcf422c01d","9915ba2d822280f2","9ae315a94e428a7e","9b622eb5648e7c40","a7877a970f44a733","a8797bcd386ec8e6",
            "a90f7170b6a0ad64","a95ea9b28fba11f8","ad505b0be8a49b89","adf42bd77215ec73","ae3fc6740238203a","b020092d98337ba0","bb61ef40814ce34c","bbfdd53c04dbdd6b",
            "bf43c982463e3b68","c0f9c42d0879573e","c161f3c870767286","c2c3b68b48832afd","c3423a6895e2c35d","ce741fee73f964f4","d05661c81df53f54","d489989cc0ef68a0",
            "d66f84cc756b9cc4","d67a6e06034e0e46","d75a838dc758ba17","db8d4feddd02cd8b","e2cd332981d8c382","e4827baff83438bd","e48cb456627e5f61","e512a05583448f44",
            "e51d490d2db8ad95","f1620f5589b0c8bb","f50c51ed2315dcf3","f9c07040053a305d"
        };

        /// <summary>
        /// Each run of letters is lowercased, hashed and counted once for each occurrence, so a
        /// listed word said twice gives 2.
        /// </summary>
        public static int Hits(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var found = 0;
            foreach (System.Text.RegularExpressions.Match match in Word.Matches(text))
                if (Rough.Contains(Hash(match.Value.ToLowerInvariant()))) found++;
            return found;
        }

        public static string Mask(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Each listed word becomes stars of its own length up to six: a four-letter word gives
            // four stars and a nine-letter word gives six. Other words are left as they are.
            return Word.Replace(text, match =>
                Rough.Contains(Hash(match.Value.ToLowerInvariant()))
                    ? new string('*', Math.Min(match.Value.Length, 6)) : match.Value);
        }

        public static string Clean(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Dashes turn into ", " before spacing is collapsed, so "a — b" ends as "a , b".
            string s = text.Replace("—", ", ").Replace("–", ", ").Replace("‒", ", ").Replace("―", ", ");
            s = Markup.Replace(s, "");
            s = Link.Replace(s, "");
            s = s.Replace("```", "").Replace("**", "").Replace("[", "(").Replace("]", ")");
            var kept = new System.Text.StringBuilder(s.Length);
            // Control characters other than newline are dropped, and the whitespace collapse that
            // follows still turns newlines into single spaces.
            foreach (char c in s) if (!char.IsControl(c) || c == '\n') kept.Append(c);
            s = Spaces.Replace(kept.ToString(), " ").Trim();
            // Quote marks and spaces are stripped only at the two ends.
            s = s.Trim(new[] { '"', '“', '”', '\'', ' ' });
            if (maxChars > 0 && s.Length > maxChars)
            {
                // The search starts at maxChars - 1, so a mark right at the limit is kept. With
                // 100, a '.' at index 70 keeps 71 characters. A mark only at index 30, below half,
                // gives the first 100 characters, end-trimmed, plus "...". A zero or negative
                // limit means no cut.
                int cut = s.LastIndexOfAny(new[] { '.', '!', '?' }, maxChars - 1);
                s = cut >= maxChars / 2 ? s.Substring(0, cut + 1)
                                        : s.Substring(0, maxChars).TrimEnd() + "...";
            }
            return s;
        }

        public static string Hash(string word)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // Hashes the UTF-8 bytes and keeps the first 8 bytes as 16 lowercase hex digits,
                // the form the Rough entries take. The callers lowercase the word first.
                byte[] raw = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(word));
                var hex = new System.Text.StringBuilder(16);
                for (int i = 0; i < 8; i++) hex.Append(raw[i].ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
