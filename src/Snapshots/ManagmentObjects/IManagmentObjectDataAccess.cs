using System.Collections.Generic;
using BusinessLayer.Snapshots.Constants;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    /// <summary>
    /// Reads the management objects of a snapshot section.
    /// </summary>
    public interface IManagmentObjectDataAccess
    {
        List<CustomManagmentObject> GetObjects();

        List<CustomManagmentObject> GetObjects(SnapSectionType sectionType, string queryStringParams = null);
    }
}
