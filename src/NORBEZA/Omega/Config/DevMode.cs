using System.Configuration;

namespace NORBEZA.Omega.Config
{
    /// <summary>
    /// Developer mode, from the DevMode app setting (false when absent).
    /// </summary>
    public static class DevMode
    {
        public static bool IsEnabled
        {
            get
            {
                return bool.TryParse(ConfigurationManager.AppSettings["DevMode"], out var enabled) && enabled;
            }
        }
    }
}
