using System.Net;
using MM.Framework.Utils.Net;

/// <summary>
/// Settings, when present, always win over useDefaultWebProxy; with no settings and the flag false
/// the result is null.
/// </summary>
static class ProxySettingsExtensions
{
    /// <summary>
    /// Extension method that returns an IWebProxy object based on ProxySettings content
    /// </summary>
    /// <param name="obj">The proxySetting class instance</param>
    /// <param name="useDefaultWebProxy">Gets the global HTTP proxy when no settings are given</param>
    public static IWebProxy ToWebProxy(this ProxySettings obj, bool useDefaultWebProxy)
    {
        IWebProxy webProxy = null;
        if (obj != null)
        {
            webProxy = new WebProxy(obj.Server, obj.Port);
            // Credentials are attached even when Username or Password are null.
            webProxy.Credentials = new NetworkCredential(obj.Username, obj.Password);
        }
        else if (useDefaultWebProxy)
        {
            webProxy = WebRequest.DefaultWebProxy;
        }
        return webProxy;
    }

}
