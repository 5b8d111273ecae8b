using Microsoft.Extensions.Configuration;

namespace cryptows.classes
{
    public class AppSettings
    {
        // the host's settings (appsettings.json, then environment variables), set at start
        public static IConfiguration Configuration;

        /// <summary>
        /// This is read each time an instance is made, so Configuration must be set first; if it is
        /// null, this throws.
        /// </summary>
        public string Secret {set;get;} = Configuration["AppSettings:Secret"];
    }
}
