using Fusion.Photon.Realtime;
using UnityEngine;

namespace chronicle
{
    // Build identity: the application version joined with the Photon
    // AppVersion, so two images of one app version can still tell apart.
    public static class BuildVersion
    {
        public static string Compose(string _appVersion, string _fusionAppVersion)
        {
            // For example, "1.2" and "7" give "1.2+7". A null part is joined as an empty string.
            return _appVersion + "+" + _fusionAppVersion;
        }

        // The current build's identity; an empty Photon part when no settings
        // asset is loaded.
        public static string Current()
        {
            PhotonAppSettings settings = PhotonAppSettings.Global;
            string fusionAppVersion = settings != null && settings.AppSettings != null
                ? settings.AppSettings.AppVersion
                : null;
            // With no settings asset the result still ends in "+", for example "1.2+".
            return Compose(Application.version, fusionAppVersion ?? "");
        }
    }
}
