/*
 * An XML attribute with incl set to "0", ready to attach.
 */
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Attributes
{
    internal class ExclAttribute : XAttribute
    {
        public ExclAttribute() : base("incl", "0") { }
    }
}
