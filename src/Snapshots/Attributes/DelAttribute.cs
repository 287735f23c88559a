/*
 * An XML attribute with act set to "del", ready to attach.
 */
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Attributes
{
    internal class DelAttribute : XAttribute
    {
        public DelAttribute() : base("act", "del") { }
    }
}
