// Stand-in for the host application's URL helper.
using System;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UrlHelper
    {
        public static Uri ExtractUrl(string text)
        {
            if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return uri;

            if (Uri.TryCreate("http://" + text, UriKind.Absolute, out uri) && uri.Host.Contains('.'))
                return uri;

            return null;
        }
    }
}
