using System.Resources;

namespace DallaVel.Properties
{
    /// <summary>
    /// Strongly typed access to the strings of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("DallaVel.Properties.Resources", typeof(Resources).Assembly);

        internal static string DisplayName
        {
            get { return resourceManager.GetString("DisplayName"); }
        }
    }
}
