namespace ProductPathInfo
{
    public class ProductPathInfo
    {
        // The product's own per-user key path under HKEY_CURRENT_USER.
        public static string RegisterPath
        {
            get { return @"Software\CustomControls"; }
        }
    }
}
