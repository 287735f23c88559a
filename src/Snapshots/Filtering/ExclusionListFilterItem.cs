/*
 * Holds one exclusion-list rule: whether it includes or excludes, the resource type it came from,
 * and one Pattern each for location, name and value. A Pattern usually compiles its text into a
 * Regex when it is constructed. If the text contains "{parent}", compilation waits until
 * ResolveParentRef supplies a parent. If it contains "{bin_path}", the Pattern only sets a flag
 * and builds no Regex. When a compiled pattern is anchored as ^...$ and has no active
 * metacharacters, IsMatch uses a lowercase whole-string comparison instead of the Regex.
 */
namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    using System.Text.RegularExpressions;

    using BusinessLayer.Common.Messaging;

    public class ExclusionListFilterItem
    {
        public ExlusionListItemType Type { get; set; }

        public string FilterItemType { get; set; }

        public Pattern Location { get; set; }

        public Pattern Name { get; set; }

        public Pattern Value { get; set; }

        #region public classes

        public class Pattern
        {
            /// <summary>
            /// Matches a regex metacharacter that is not escaped, or an escaped letter or digit such
            /// as \d: a non-backslash, then an even number of backslashes, then the symbol.
            /// </summary>
            private static readonly Regex REGEX_SYMBOLS = new Regex(@"[^\\](?:\\\\)*(?:[\.\[\]\(\)\{\}\*\+\?\|]|\\[A-Za-z0-9])", RegexOptions.Compiled);
            /// <summary>
            /// Removes one backslash before any non-backslash character, turning an escaped literal
            /// back into the plain character. Of a pair of backslashes the first is kept, so
            /// c:\\windows becomes c:\windows.
            /// </summary>
            private static readonly Regex REGEX_ESCAPE_SLASH = new Regex(@"\\(?<symbol>[^\\])", RegexOptions.Compiled);

            private string _regexPatternWithParentRef;
            private RegexOptions _regexOptionsWithParentRef;

            /// <summary>
            /// Starts true and turns false only when CreateRegex gets empty text or the Regex
            /// constructor throws. {parent} and {bin_path} patterns stay valid without having a
            /// Regex.
            /// </summary>
            public bool IsValid { get; private set; }

            public Regex Regex { get; private set; }

            public string SearchString { get; private set; }

            public bool UseStringSearch { get; private set; }

            public bool HasParentRef { get; private set; }

            /// <summary>
            /// Call only when HasParentRef is true. The parent is escaped so it matches literally,
            /// and the pattern keeps "{parent}", so each call resolves it against its own parent.
            /// </summary>
            public void ResolveParentRef(string parent)
            {
                parent = Regex.Escape(parent);
                this.CreateRegex(_regexPatternWithParentRef.Replace("{parent}", parent), _regexOptionsWithParentRef);
            }

            public bool IsBinPath { get; private set; }

            /// <summary>
            /// The Regex must already be built, so a {parent} pattern has to be resolved first. On
            /// the string path the input is lowercased and must equal SearchString as a whole:
            /// "Setup.EXE" against "setup.exe" returns true.
            /// </summary>
            public bool IsMatch(string input)
            {
                if (UseStringSearch)
                {
                    return input.ToLower().Equals(this.SearchString);
                }

                return this.Regex.IsMatch(input);
            }

            public Pattern(string regexPattern, RegexOptions options)
            {
                this.UseStringSearch = false;
                this.HasParentRef = false;
                this.IsBinPath = false;
                this.IsValid = true;
                // {parent} is checked before {bin_path}, so text holding both is treated as a
                // parent reference.
                if (regexPattern.Contains("{parent}"))
                {
                    this.HasParentRef = true;
                    this._regexPatternWithParentRef = regexPattern;
                    this._regexOptionsWithParentRef = options;
                    return;
                }
                else if (regexPattern.Contains("{bin_path}"))
                {
                    this.IsBinPath = true;
                    return;
                }

                this.CreateRegex(regexPattern, options);
            }

            /// <summary>
            /// Runs only after the Regex has compiled, so the pattern is non-empty and index 0
            /// exists. "^setup\.exe$" has no unescaped metacharacter, so \. becomes . and the
            /// anchors are cut, leaving "setup.exe". "^setup.*$" keeps regex matching.
            /// </summary>
            private void ResolveSearchString(string regexPattern)
            {
                if (regexPattern[0].Equals('^'))
                {
                    if (regexPattern[regexPattern.Length - 1].Equals('$') && !REGEX_SYMBOLS.IsMatch(regexPattern))
                    {
                        this.SearchString = REGEX_ESCAPE_SLASH.Replace(regexPattern, "${symbol}");
                        this.SearchString = this.SearchString.Substring(1, this.SearchString.Length - 2).ToLower();
                        this.UseStringSearch = true;
                    }
                }
            }

            private void CreateRegex(string pattern, RegexOptions options)
            {
                if (string.IsNullOrEmpty(pattern))
                {
                    this.IsValid = false;
                    return;
                }

                try
                {
                    this.Regex = new Regex(pattern, options);
                    this.ResolveSearchString(pattern);
                }
                catch
                {
                    this.IsValid = false;
                }
            }
        }

        #endregion

    }
}
