/*
 * An XML attribute with act set to "upd", ready to attach.
 */
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Attributes
{
    internal class UpdAttribute : XAttribute
    {
        public UpdAttribute() : base("act", "upd") { }
    }
}
