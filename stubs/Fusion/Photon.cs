// Stand-in for Fusion.Photon.Realtime's settings: the PhotonAppSettings asset (Resources/PhotonAppSettings) and its FusionAppSettings.
using System;
using UnityEngine;

namespace Fusion.Photon.Realtime
{
    /// <summary>The Photon app settings a runner connects with.</summary>
    [Serializable]
    public class FusionAppSettings
    {
        public string AppVersion = "";
        public string FixedRegion = "";

        public FusionAppSettings GetCopy() => (FusionAppSettings)MemberwiseClone();
    }

    /// <summary>The project's Photon settings asset, loaded from Resources/PhotonAppSettings; defaults when there is none.</summary>
    public class PhotonAppSettings : ScriptableObject
    {
        static PhotonAppSettings global;

        public FusionAppSettings AppSettings = new FusionAppSettings();

        public static PhotonAppSettings Global
        {
            get
            {
                if (global != null) return global;
                global = Resources.Load<PhotonAppSettings>("PhotonAppSettings");
                if (global == null) global = CreateInstance<PhotonAppSettings>();
                if (global.AppSettings == null) global.AppSettings = new FusionAppSettings();
                return global;
            }
        }
    }
}
