using Microsoft.Win32;

namespace BusinessLayer.Snapshots.Snapshots.ManagmentObjects
{
    /// <summary>
    /// Reads a product's details from its uninstall key.
    /// </summary>
    public interface IProductInfoDataAccess
    {
        ProductInfoObject GetProductInfo(RegistryKey fndKey);
    }
}
