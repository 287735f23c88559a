using System;
using System.Collections.Generic;
using System.Linq;
using PACE.Common.RegistryFileParser.Abstraction;

namespace BusinessLayer.DiffModel
{
    /// <summary>
    /// Where a diff item was found: only in the first snapshot, or skipped.
    /// </summary>
    public enum State
    {
        InFirst,
        SkippedInBoth,
        SkippedInFirstOnly
    }

    /// <summary>
    /// A diff file as a model; the registry part holds keys with their values.
    /// </summary>
    public class DiffFile
    {
        public DiffRegistry Registry { get; } = new DiffRegistry();
    }

    public class DiffRegistry
    {
        public List<DiffRegistryKey> Keys { get; } = new List<DiffRegistryKey>();

        /// <summary>
        /// Every key of the tree, at any depth, that the predicate accepts.
        /// </summary>
        public IEnumerable<DiffRegistryKey> GetAllKeys(Func<DiffRegistryKey, bool> predicate)
        {
            var all = new List<DiffRegistryKey>();
            var pending = new Stack<DiffRegistryKey>(Keys);
            while (pending.Count > 0)
            {
                var key = pending.Pop();
                all.Add(key);
                key.Keys.ForEach(pending.Push);
            }

            return all.Where(predicate);
        }
    }

    public class DiffRegistryKey
    {
        public string FullPath { get; set; }

        public List<DiffRegistryKey> Keys { get; } = new List<DiffRegistryKey>();

        public List<DiffRegistryValue> Values { get; } = new List<DiffRegistryValue>();
    }

    public class DiffRegistryValue
    {
        public DiffRegistryKey ParentKey { get; set; }

        public string Name { get; set; }

        public EnumDataType.RegistryDataType RegType { get; set; }

        public string Text { get; set; }

        public State State { get; set; }

        public bool IsEncoded { get; set; }

        public string XmlValue { get; set; }

        public string FullPath => ParentKey.FullPath + "\\" + Name;
    }
}
