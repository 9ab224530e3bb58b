using System;
using System.Diagnostics;

namespace Utils
{
    public static class WebLinksOpener
    {
        /// <summary>
        /// Opens the link in the default browser; on Linux through xdg-open, since Mono's shell
        /// execute opens no links.
        /// </summary>
        public static void OpenLink(string url)
        {
            Logger.Trace("WebLinksOpener.OpenLink: {0}", url);
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start("xdg-open", "\"" + url + "\"");
            }
            else
            {
                Process.Start(url);
            }
        }
    }
}
