namespace Priridex.Properties {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal partial class Resources {
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap C8_UI_Banner {
            get {
                object obj = ResourceManager.GetObject("C8_UI_Banner", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap CAPTIV8InstallBanner {
            get {
                object obj = ResourceManager.GetObject("CAPTIV8InstallBanner", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap evveLor_UI_Banner {
            get {
                object obj = ResourceManager.GetObject("evveLor_UI_Banner", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap evveLorInstallBanner {
            get {
                object obj = ResourceManager.GetObject("evveLorInstallBanner", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
    }
}
