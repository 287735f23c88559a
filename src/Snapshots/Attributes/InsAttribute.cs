/*
 * An XML attribute with act set to "ins", ready to attach.
 */
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Attributes
{
    internal class InsAttribute : XAttribute
    {
        public InsAttribute() : base("act", "ins") { }
    }
}
