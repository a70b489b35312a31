namespace IEVHBAR.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx, with the members the band reads.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("IEVHBAR.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap Expand_large
        {
            get
            {
                return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("Expand_large")));
            }
        }
    }
}
