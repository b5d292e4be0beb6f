using UnityEngine;

namespace TalbeRen.Backend
{
    // Build’e gömülü — tester’da PlayerPrefs yok; editörde yine override mümkün.
    public static class BackendConfig
    {
        private static string Cfg(string key, string shipped)
        {
#if UNITY_EDITOR
            if (Application.isEditor)
            {
                string v = PlayerPrefs.GetString(key, "");
                if (!string.IsNullOrEmpty(v)) return v;
            }
#endif
            return shipped;
        }
        private static int CfgInt(string key, int shipped)
        {
#if UNITY_EDITOR
            if (Application.isEditor)
            {
                string v = PlayerPrefs.GetString(key, "");
                if (int.TryParse(v, out int n) && n > 0) return n;
            }
#endif
            return shipped;
        }

        public static string GameApiBaseUrl = Cfg("pp_cfg_gameapi",
            "https://api.backend.example");
        public static string AuthApiBaseUrl = Cfg("pp_cfg_authapi",
            "https://api.backend.example");
        public static string CustomerId = Cfg("pp_cfg_customer",
            "YOUR_CUSTOMER_ID");
        public static string CustomerHeaderName = Cfg("pp_cfg_customerheader", "customerid");
        public static uint SteamAppId = (uint)CfgInt("pp_cfg_steamappid", 0);
        public static string DevToken = Cfg("pp_cfg_devtoken", "");
        public static int TimeoutSeconds = 15;

        public static bool CanLogin => !string.IsNullOrEmpty(CustomerId);
    }
}
