/*
 * Keeps regular expressions grouped by the kind of setting they target and by action, and tests a
 * value against them. AddAppSettingRegExp fills the nested dictionaries, creating each inner level
 * on first use, and CheckAppSettingRegExp only reads them. Prefix is stored here but not read by
 * this class.
 */
using System.Collections.Generic;
using BusinessLayer.Common;
using System.Text.RegularExpressions;

namespace BusinessLayer.Snapshots
{
    public class AppSettingsOptions
    {
        /// <summary>
        /// The outer key is the setting kind and the inner key the action; each list keeps patterns
        /// in the order added, duplicates included.
        /// </summary>
        Dictionary<AppliedToTypeForAppSetting, Dictionary<ActionType, List<Regex>>> _regex = new Dictionary<AppliedToTypeForAppSetting, Dictionary<ActionType, List<Regex>>>();
        private string _prefix;

        public string Prefix { get => _prefix; set => _prefix = value; }

        public bool CheckAppSettingRegExp(AppliedToTypeForAppSetting regexType, string value)
        {
            bool isIncluded = false;
            bool isExcluded = false;

            if( _regex.ContainsKey(regexType) && _regex[regexType].ContainsKey(ActionType.Include) )
            {
                foreach (var regex in _regex[regexType][ActionType.Include])
                {
                    if (regex.IsMatch(value))
                    {
                        isIncluded = true;
                    }
                }
            }

            if (_regex.ContainsKey(regexType) && _regex[regexType].ContainsKey(ActionType.Exclude))
            {
                foreach (var regex in _regex[regexType][ActionType.Exclude])
                {
                    if (regex.IsMatch(value))
                    {
                        isExcluded = true;
                    }
                }
            }

            // The result is true when any Include or Exclude pattern for the kind matches, since
            // both flags are combined the same way. A kind with no patterns gives false, and every
            // pattern is tried because neither loop exits early.
            return (isExcluded || isIncluded);
        }

        public void AddAppSettingRegExp(AppliedToTypeForAppSetting regexType, ActionType action, Regex regex)
        {
            if(!_regex.ContainsKey(regexType))
            {
                _regex.Add(key: regexType, value: new Dictionary<ActionType, List<Regex>>());
            }
            if (!_regex[regexType].ContainsKey(action))
            {
                _regex[regexType].Add(key: action, value: new List<Regex>());
            }
            _regex[regexType][action].Add(regex);
        }
    }
}
