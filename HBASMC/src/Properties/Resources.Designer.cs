namespace HBASMC.Properties
{
    /// <summary>Typed access to the images in Resources.resx (blank placeholders).</summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new global::System.Resources.ResourceManager("HBASMC.Properties.Resources", typeof(Resources).Assembly));

        internal static global::System.Drawing.Bitmap emblem_default => (global::System.Drawing.Bitmap)ResourceManager.GetObject("emblem_default", resourceCulture);

        internal static global::System.Drawing.Bitmap emblem_important_yellow => (global::System.Drawing.Bitmap)ResourceManager.GetObject("emblem_important_yellow", resourceCulture);

        internal static global::System.Drawing.Bitmap emblem_important_red => (global::System.Drawing.Bitmap)ResourceManager.GetObject("emblem_important_red", resourceCulture);
    }
}
