namespace SubChan.Properties
{
    /// <summary>
    /// The request templates of JsonFiles, kept as strings named after their files.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("SubChan.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }
    }
}
