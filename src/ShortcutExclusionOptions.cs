/*
 * Decides, per shortcut location, whether shortcuts are left out, using both an on/off flag and
 * path patterns. SetShortcutExclusion and IsShortcutsExcluded share the flag dictionary, while
 * AddShortcutRegExp fills the pattern lists that ExcludeShortcutByRegExp tests.
 */
using BusinessLayer.Common;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BusinessLayer.Snapshots
{
    public class ShortcutExclusionOptions
    {
        Dictionary<ShortcutLocation, Dictionary<ActionType, List<Regex>>> _regex = new Dictionary<ShortcutLocation, Dictionary<ActionType, List<Regex>>>();
        private Dictionary<ShortcutLocation, bool> _exclusionOptions = new Dictionary<ShortcutLocation, bool>();

        public bool IsShortcutsExcluded(ShortcutLocation location)
        {
            // This throws KeyNotFoundException for a location whose flag was never set, so
            // SetShortcutExclusion must be called first.
            return _exclusionOptions[location];
        }

        public void SetShortcutExclusion(ShortcutLocation location, bool isExcluded)
        {
            // Indexer assignment replaces any earlier flag instead of throwing.
            _exclusionOptions[location] = isExcluded;
        }

        public bool ExcludeShortcutByRegExp(ShortcutLocation location, string path)
        {
            // Include patterns win, because a path matching any of them returns false before the
            // Exclude patterns are checked. For example, with Include ^C: and Exclude \.lnk$, the
            // path C:\a.lnk gives false, while D:\a.lnk gives true.
            if (_regex.ContainsKey(location) && _regex[location].ContainsKey(ActionType.Include))
            {
                foreach(var regex in _regex[location][ActionType.Include])
                {
                    if (regex.IsMatch(path))
                    {
                        return false;
                    }
                }
            }

            if (_regex.ContainsKey(location) && _regex[location].ContainsKey(ActionType.Exclude))
            {
                foreach (var regex in _regex[location][ActionType.Exclude])
                {
                    if (regex.IsMatch(path))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void AddShortcutRegExp(ShortcutLocation location, ActionType action, Regex regex)
        {
            if (!_regex.ContainsKey(location))
            {
                _regex.Add(key: location, value: new Dictionary<ActionType, List<Regex>>());
            }
            if (!_regex[location].ContainsKey(action))
            {
                _regex[location].Add(key: action, value: new List<Regex>());
            }
            _regex[location][action].Add(regex);
        }
    }
}
