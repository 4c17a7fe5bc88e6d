// Stand-in for the maker's ProductInfo library, which can't be had: the product's registry key.
namespace ProductInfo
{
    public static class ProductInfoStore
    {
        /// <summary>
        /// The product's subkey under HKLM.
        /// </summary>
        public const string REG_HKLM_SUBPATH_ZANG = @"Software\WeldeVel\ZANG";
    }
}
