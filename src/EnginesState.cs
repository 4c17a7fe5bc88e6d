using System.IO;
using ProductInfo;

namespace ZANG_Common
{
    // Common locations/settings of Engine Events (And States)
    public class EnginesState
    {
        // Is Busy
        public static readonly string REG_ENTRY_IS_BUSY = @"IsBusy";

        /// <summary>
        /// Registry subpath for engine state, placed under the product's HKLM key.
        /// </summary>
        public static readonly string REG_PATH_HKLM_ENGINES = Path.Combine(ProductInfoStore.REG_HKLM_SUBPATH_ZANG, @"Engines");
    }
}
