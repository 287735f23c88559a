/*
 * Marks the nodes of a diff document as included or excluded by setting an "incl" attribute to 1
 * or 0, driven by exclusion-list rules. Filter first hands the rules, grouped by resource, to each
 * node filter that accepts that resource. It then sends each top-level element to the first filter
 * whose FilterNodeName equals its local name and walks the children recursively through
 * FilterNode. The walk starts in Exclusion mode and switches to Inclusion mode beneath a matched
 * container, so inclusion rules can bring back parts of an excluded subtree. The static helpers
 * turn rule text with %VAR%, [$Id] and {placeholder} tokens into regex text, and test location and
 * name expressions.
 */
namespace BusinessLayer.Snapshots.Snapshots.Filtering
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    using BusinessLayer.Common.Messaging;
    using BusinessLayer.Common.Utils;
    using BusinessLayer.Snapshots.Snapshots.Filtering.NodeFilters;

    using log4net;

    using PACE.Common.Logging;

    using ZetaLongPaths;

    public class FilterManager
    {
        /// <summary>
        /// Matches a GUID in braces with 8-4-4-4-12 hex digits; it replaces {guid} in rule text.
        /// </summary>
        private const string GuidPattern = @"\{[a-fA-F0-9]{8,8}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{4,4}-[a-fA-F0-9]{12,12}\}";

        private readonly ExclusionList _exclusionList;
        /// <summary>
        /// Order matters, because Filter takes the first filter whose FilterNodeName matches an
        /// element.
        /// </summary>
        private readonly List<INodeFilter> _filters = new List<INodeFilter>();

        public FilterManager(ExclusionList exclusionList)
        {
            _exclusionList = exclusionList;

            _filters.Add(new LocaldrivesNodeFilter());
            _filters.Add(new RegistryNodeFilter());
            _filters.Add(new ServicesNodeFilter());
            _filters.Add(new PrintersNodeFilter());
            _filters.Add(new EnvVarsNodeFilter());
            _filters.Add(new NetConnectionNodeFilter());
        }

        public void Filter(XDocument diffFile)
        {
            // Rules must reach the filters before any node is tested, so this runs first on each
            // call.
            ByExclusionLists();

            foreach (var elem in diffFile.Root.Elements())
            {
                // Elements whose name no filter claims, and all their descendants, get no incl
                // attribute here.
                var filter = _filters.Where(f => elem.Name.LocalName.Equals(f.FilterNodeName)).FirstOrDefault();
                if (filter != null)
                {
                    Logger.Log(LogLevel.Debug, filter.StartLogMessage);

                    foreach (var child in elem.Elements())
                    {
                        // Each top-level child begins with an empty parent path and in Exclusion
                        // mode.
                        FilterNode(filter, child, string.Empty, ExlusionListItemType.Exclusion);
                    }
                }
            }

            Logger.Log(LogLevel.Debug, Messages.GetText("DIFFFILE_FILTERED"));
        }

        #region static

        /// <summary>
        /// Turns rule text into a regex in this order: MSI directory references, then %VAR%
        /// expansion, then placeholders. It returns empty when the input is empty, when a reference
        /// cannot be resolved, or when a '%' is left over.
        /// </summary>
        public static string EnvironmentVariableParsing(string ret)
        {
            if (string.IsNullOrEmpty(ret))
                return string.Empty;

            ret = MsiTemplateVariableParsing(ret);
            if (string.IsNullOrEmpty(ret))
                return string.Empty;

            // Names may hold word characters and parentheses, so %ProgramFiles(x86)% is
            // recognised.
            Regex rx = new Regex(@"%(?<name>[\w()]+)%");
            foreach (Match m in rx.Matches(ret))
            {
                if (m.Success && !string.IsNullOrEmpty(m.Value))
                {
                    string variableValue = Environment.GetEnvironmentVariable(m.Groups["name"].Value);
                    // The value is regex-escaped so it matches literally, and an undefined
                    // variable is replaced by nothing. Replace removes every copy of the token at
                    // once, so a later match of the same token finds nothing left to replace.
                    ret = ret.Replace(m.Value, Regex.Escape(variableValue ?? string.Empty));
                }
            }

            // Any leftover '%' empties the rule, and ByExclusionLists then drops it. This happens
            // with "%a-b%", whose name has a character outside the pattern, or with an expanded
            // value that contains '%'.
            if (ret.Contains("%"))
                ret = string.Empty;

            // The ".{ext}" form is replaced first so its literal dot is absorbed. "setup.{ext}"
            // becomes "setup\.[A-Za-z0-9_]+$", which also anchors the extension to the end.
            if (ret.Contains(".{ext}"))
                ret = ret.Replace(".{ext}", @"\.[A-Za-z0-9_]+$");

            if (ret.Contains("{ext}"))
                ret = ret.Replace("{ext}", @"\.[A-Za-z0-9_]+$");

            if (ret.Contains("{guid}"))
                ret = ret.Replace("{guid}", GuidPattern);

            // Anchors the rule at the start to the SystemDrive value, followed by a backslash.
            if (ret.Contains("{local_path}"))
                ret = ret.Replace("{local_path}", "^" + Environment.GetEnvironmentVariable("SystemDrive") + @"\");

            // Matches any drive from C to Z, anchored at the start.
            if (ret.Contains("{path}"))
                ret = ret.Replace("{path}", @"^[C-Z]:\");

            if (ret.Contains("{progid}"))
            {
                // The ^ anchor is added only when the placeholder opens the rule.
                ret = ret.StartsWith("{progid}")
                    ? ret.Replace("{progid}", @"^[A-Z][A-z0-9\.]+[a-z0-9]")
                    : ret.Replace("{progid}", @"[A-Z][A-z0-9\.]+[a-z0-9]");
            }

            return ret;
        }

        /// <summary>
        /// Returns false only when a location or name expression cannot be compiled; otherwise it
        /// returns true and reports the result through isMatch. A non-empty parsed location must
        /// match locTest, and when it does, a parsed name, if any, must also match nameTest. With
        /// no location the name alone decides, and with neither isMatch is false.
        /// </summary>
        public static bool ExpresionTest(bool usedLoc, string locExp, string locTest, bool usedName, string nameExp, string nameTest, ref bool isMatch)
        {
            Regex rxLoc = null;
            Regex rxName = null;

            string stringLocExpression = string.Empty;
            string stringNameExpression = String.Empty;

            if (usedLoc && !string.IsNullOrEmpty(locExp))
            {
                // The expression is lowercased before parsing; the MSI directory lookup ignores
                // the case of Directory_id values.
                stringLocExpression = EnvironmentVariableParsing(locExp.ToLower());
                try
                {
                    rxLoc = new Regex(stringLocExpression, RegexOptions.IgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            if (usedName && !string.IsNullOrEmpty(nameExp))
            {
                stringNameExpression = EnvironmentVariableParsing(nameExp.ToLower());
                // {parent} becomes the folder name above the last segment of locTest.
                // "C:\Apps\Tool\bin" gives "tool", and so does "C:\Apps\Tool\", since the text
                // after its last backslash is empty. Trailing backslashes left after the cut are
                // trimmed, so "C:\Apps\Tool\\bin" also gives "tool". If locTest has no backslash,
                // the placeholder stays in the expression.
                if (stringNameExpression.Contains("{parent}") &&
                    !string.IsNullOrEmpty(locTest) && locTest.Contains("\\"))
                {
                    String parent = locTest.Substring(0, locTest.LastIndexOf("\\"));
                    if (parent.EndsWith("\\"))
                    {
                        do
                        {
                            parent = parent.Substring(0, parent.Length - 1);
                        } while (parent.EndsWith("\\"));
                    }

                    String parentName = parent.Substring(parent.LastIndexOf("\\") + 1).ToLower();
                    stringNameExpression = stringNameExpression.Replace("{parent}", PathUtils.ReplaceRegexSpecialSymbols(parentName));
                }

                try
                {
                    rxName = new Regex(stringNameExpression, RegexOptions.IgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // Presence is judged from the parsed text, so an expression that parses to empty
            // counts as no location or name even when usedLoc or usedName is set.
            var bLoc = !string.IsNullOrEmpty(stringLocExpression);
            var bName = !string.IsNullOrEmpty(stringNameExpression);

            var isMatching = false;

            if (bLoc && rxLoc != null && !string.IsNullOrEmpty(locTest) && rxLoc.Match(locTest).Success)
            {
                isMatching = true;
                if (!bName)
                {
                    isMatch = true;
                    return true;
                }
            }

            // A location that exists but does not match decides a non-match whatever the name
            // says.
            if (bLoc && !isMatching)
            {
                isMatch = false;
                return true;
            }

            // Reached when there is no location, or when the location matched and there is a name
            // to check.
            if (bName && rxName != null)
            {
                if (!string.IsNullOrEmpty(nameTest) && rxName.Match(nameTest).Success)
                {
                    isMatching = true;
                }
                else
                {
                    isMatching = false;
                }
            }

            isMatch = isMatching;
            return true;
        }

        /// <summary>
        /// Replaces "[$Id]" or "[$Id,N]" with a template path for the current system type and OS
        /// version. N picks the Nth candidate counting from 0; when N is absent or out of range,
        /// the first candidate is used. A reference that cannot be resolved empties the whole
        /// rule, as it does without a template.
        /// </summary>
        private static string MsiTemplateVariableParsing(string ret)
        {
            Regex rx = new Regex(@"\[\$([A-Za-z0-9]+)\x2C?(\d{0,})\]");
            var matches = rx.Matches(ret);

            // msi template is not packaged into installer
            if (SystemData.MsiTemplate == null)
            {
                // Without the template, any reference empties the rule, while text without one
                // passes through unchanged.
                return matches.Count > 0 ? string.Empty : ret;
            }

            foreach (Match m in matches)
            {
                string dirId = m.Groups[1].Value;
                // Candidates are the path elements under every msi_dir whose Directory_id equals
                // dirId, ignoring case. A candidate is kept when its SystemType (x86 if absent)
                // equals SystemData.SystemType and the OS version lies strictly between os_min_ver
                // (0 if absent) and os_max_ver (long.MaxValue if absent). The query is lazy, so
                // each Count, First and enumeration below runs it again.
                var paths = SystemData.MsiTemplate.Descendants("msi_dir")
                    .Where(dir => dir.Attribute("Directory_id") != null && dir.Attribute("Directory_id").Value.ToLower().CompareTo(dirId.ToLower()) == 0)
                    .Descendants("path")
                    .Where(path =>
                        {
                            string type = path.Attribute("SystemType") != null ? path.Attribute("SystemType").Value : "x86";
                            XAttribute min = path.Attribute("os_min_ver");
                            float minver = (min != null) ? SystemData.OsVersionCalc(min.Value, 0) : 0;
                            XAttribute max = path.Attribute("os_max_ver");
                            float maxver = (max != null) ? SystemData.OsVersionCalc(max.Value, long.MaxValue) : long.MaxValue;
                            return type.CompareTo(SystemData.SystemType) == 0 && minver < SystemData.OsVersion && maxver > SystemData.OsVersion;
                        });


                // searching for pre-defined "id for path"
                int pathId = -1;
                if (m.Groups[2].Success && !string.IsNullOrEmpty(m.Groups[2].Value))
                {
                    // A number too large for int fails to parse and falls back to the first
                    // candidate, the same as an empty number.
                    pathId = int.TryParse(m.Groups[2].Value, out pathId) ? pathId : -1;
                }

                XElement item = null;
                if (paths.Count() > 0)
                {
                    if (pathId != -1 && pathId < paths.Count())
                    {
                        IEnumerator<XElement> it = paths.GetEnumerator();
                        bool ok = true;
                        // Moves the enumerator pathId + 1 times so that Current lands on index
                        // pathId; for [$Abc,1] it stops on the second candidate.
                        for (int i = 0; i <= pathId && ok; i++)
                        {
                            ok = it.MoveNext();
                        }

                        if (ok) 
                            item = it.Current;
                    }
                    else
                    {
                        item = paths.First();
                    }
                }

                if (item != null && item.Attribute("path") != null)
                {
                    string val = item.Attribute("path").Value;
                    // Every occurrence of the same reference text is replaced at once.
                    ret = ret.Replace(m.Value, PathUtils.ReplaceRegexSpecialSymbols(val));
                }
                else
                {
                    // The first reference with no candidate, or whose chosen element lacks a path
                    // attribute, empties the whole rule.
                    return string.Empty;
                }
            }

            return ret;
        }

        /// <summary>
        /// Asks the filter to classify one element, writes incl on it, and returns a result the
        /// caller can aggregate. parentPath is passed by ref, so the filter can update it, and the
        /// container cases pass the updated path on to the children. In Exclusion mode a LeafMatch
        /// means a rule removed the element; in Inclusion mode it means a rule brought it back.
        /// </summary>
        private static NodeFilterResult FilterNode(INodeFilter filter, XElement elem, string parentPath, ExlusionListItemType action)
        {
            var result = filter.Filter(elem, ref parentPath, action);

            switch (result)
            {
                case NodeFilterResult.ContinueNext:
                    {
                        foreach (XElement e in elem.Elements())
                        {
                            FilterNode(filter, e, string.Empty, ExlusionListItemType.Exclusion);
                        }

                        // The children were walked on their own with fresh state, and
                        // ElementUnknown keeps this node out of a parent's count of included
                        // children.
                        result = NodeFilterResult.ElementUnknown;
                        break;
                    }

                case NodeFilterResult.LeafMatch:
                    {
                        // A match in Inclusion mode keeps the leaf (1); a match in Exclusion mode
                        // drops it (0).
                        elem.SetAttributeValue("incl", action == ExlusionListItemType.Inclusion ? 1 : 0);
                        break;
                    }

                case NodeFilterResult.LeafNotMatch:
                    {
                        // The reverse of LeafMatch: an unmatched leaf stays in during Exclusion
                        // mode and stays out during Inclusion mode.
                        elem.SetAttributeValue("incl", action == ExlusionListItemType.Exclusion ? 1 : 0);
                        break;
                    }

                case NodeFilterResult.ContainerMatch:
                    {
                        // An excluded container is re-examined by testing each child against the
                        // inclusion rules. If any child is included, the container gets incl=1 and
                        // reports ContainerIncluded so its ancestors keep it.
                        if (ExlusionListItemType.Exclusion == action)
                        {
                            bool hasIncluded = false;
                            foreach (XElement e in elem.Elements())
                            {
                                var res = FilterNode(filter, e, parentPath, ExlusionListItemType.Inclusion);
                                if (res == NodeFilterResult.ContainerIncluded || res == NodeFilterResult.LeafMatch)
                                {
                                    hasIncluded = true;
                                }
                                else if (NodeFilterResult.FilterEmpty == res)
                                {
                                    // A FilterEmpty child marks the container's descendants with
                                    // false and stops testing the remaining children.
                                    filter.SetDescedantsInclusion(elem, false);
                                    break;
                                }

                            }

                            elem.SetAttributeValue("incl", hasIncluded ? 1 : 0);
                            if (hasIncluded)
                            {
                                result = NodeFilterResult.ContainerIncluded;
                            }
                        }
                        else
                        {
                            // A container matched by an inclusion rule is kept along with its
                            // whole subtree.
                            filter.SetDescedantsInclusion(elem, true);
                            elem.SetAttributeValue("incl", 1);
                            result = NodeFilterResult.ContainerIncluded;
                        }

                        break;
                    }

                case NodeFilterResult.ContainerNotMatch:
                    {
                        bool hasIncluded = false;
                        if (elem.HasElements)
                        {
                            foreach (XElement e in elem.Elements())
                            {
                                var res = FilterNode(filter, e, parentPath, action);
                                // Because && binds tighter than ||, a child counts as included
                                // when it reports ContainerIncluded, a LeafMatch in Inclusion
                                // mode, or a LeafNotMatch in Exclusion mode.
                                if (res == NodeFilterResult.ContainerIncluded || res == NodeFilterResult.LeafMatch && action == ExlusionListItemType.Inclusion || res == NodeFilterResult.LeafNotMatch && action == ExlusionListItemType.Exclusion)
                                {
                                    hasIncluded = true;
                                }
                            }
                        }
                        else
                        {
                            // An unmatched container with no children is kept.
                            hasIncluded = true;
                        }

                        if (hasIncluded)
                        {
                            elem.SetAttributeValue("incl", 1);
                            result = NodeFilterResult.ContainerIncluded;
                        }
                        else
                        {
                            elem.SetAttributeValue("incl", 0);
                        }

                        break;
                    }

                case NodeFilterResult.FilterEmpty:
                    {
                        // In Exclusion mode true sets the subtree and the node to 1; in Inclusion
                        // mode false sets them to 0.
                        bool remove = action == ExlusionListItemType.Exclusion;
                        filter.SetDescedantsInclusion(elem, remove);
                        elem.SetAttributeValue("incl", remove ? 1 : 0);
                        break;
                    }

            }

            return result;
        }

        /// <summary>
        /// Groups the rules by resource and gives each group to every filter that accepts that
        /// resource, built with that filter's regex options. Any action other than Inclusion
        /// becomes Exclusion. A rule with a part that cannot be resolved into a pattern is left out,
        /// since a part without a pattern matches everything.
        /// </summary>
        private void ByExclusionLists()
        {
            var groups =
                _exclusionList.GroupBy(item => item.Resource)
                    .Select(itemsByResource => new { Resource = itemsByResource.Key, Items = itemsByResource });

            foreach (var itemGroup in groups)
            {
                var filters = _filters.Where(f => f.IsExclusionItemApplicable(itemGroup.Resource));
                foreach (var filter in filters)
                {
                    // Patterns are built per filter because each filter supplies its own location,
                    // name and value regex options. The Select body runs when ToList is reached.
                    filter.AddExclusionListItems(itemGroup.Items.Select(item =>
                    {
                        // EnvironmentVariableParsing returns string.Empty rather than null, so
                        // Pattern always receives a string. {parent} and {bin_path} are left in
                        // place for Pattern to handle.
                        var loc = EnvironmentVariableParsing(item.Location);
                        var name = EnvironmentVariableParsing(item.Name);
                        var value = EnvironmentVariableParsing(item.Value);

                        var ret = new ExclusionListFilterItem
                        {
                            Type = item.Action.Equals(ExlusionListItemType.Inclusion) ? ExlusionListItemType.Inclusion : ExlusionListItemType.Exclusion,

                            Location = new ExclusionListFilterItem.Pattern(loc, filter.LocationRegexOptions),
                            Name = new ExclusionListFilterItem.Pattern(name, filter.NameRegexOptions),
                            Value = new ExclusionListFilterItem.Pattern(value, filter.ValueRegexOptions),
                            FilterItemType = item.Resource
                        };

                        // A Location of "%UNSET%" naming an undefined variable expands to empty
                        // and gives an invalid Pattern, so the rule is dropped. A Location that
                        // was empty from the start is kept.
                        if (IsUnresolved(item.Location, ret.Location) || IsUnresolved(item.Name, ret.Name) || IsUnresolved(item.Value, ret.Value))
                        {
                            return null;
                        }

                        return ret;
                    }).Where(filterItem => filterItem != null).ToList());
                }
            }
        }

        /// <summary>
        /// True only when the rule had text for this part but no usable pattern came from it.
        /// </summary>
        private static bool IsUnresolved(string rule, ExclusionListFilterItem.Pattern pattern)
        {
            return !string.IsNullOrEmpty(rule) && !pattern.IsValid;
        }

        #endregion

        #region static

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
    }
}
