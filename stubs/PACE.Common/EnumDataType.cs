// Stand-in for the PACE.Common registry file parser (not served by any package registry): the
// registry data type names the business layer reads.
namespace PACE.Common.RegistryFileParser.Abstraction
{
    public static class EnumDataType
    {
        public enum RegistryDataType
        {
            Binary
        }
    }
}
