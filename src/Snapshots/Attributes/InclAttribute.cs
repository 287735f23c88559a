/*
 * An XML attribute with incl set to "1", ready to attach.
 */
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Attributes
{
    internal class InclAttribute : XAttribute
    {
        public InclAttribute() : base("incl", "1") { }
    }
}
