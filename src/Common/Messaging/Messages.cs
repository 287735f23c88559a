using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BusinessLayer.Common.Messaging
{
    /// <summary>
    /// The message texts, read once from the Messages.xml resource of this assembly.
    /// </summary>
    public static class Messages
    {
        private static readonly Dictionary<string, string> texts = Load();

        /// <summary>
        /// A key that has no text comes back as itself, since callers pass whole sentences too.
        /// </summary>
        public static string GetText(string key)
        {
            string text;
            return texts.TryGetValue(key, out text) ? text : key;
        }

        private static Dictionary<string, string> Load()
        {
            var assembly = typeof(Messages).Assembly;
            using (var stream = assembly.GetManifestResourceStream("BusinessLayer.Common.Messaging.Messages.xml"))
            {
                return XDocument.Load(stream).Root.Elements("message")
                                .ToDictionary(m => m.Attribute("key").Value, m => m.Value);
            }
        }
    }
}
