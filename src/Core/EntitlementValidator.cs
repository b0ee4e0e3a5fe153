using System;
using System.Net.Http;
using Autodesk.Revit.ApplicationServices;

namespace ScanToTopo.Core
{
    /// <summary>
    /// Validation entitlement Autodesk pour distribution via Autodesk App Store.
    /// 
    /// Ce validateur interroge le service d'entitlement de l'App Store pour
    /// vérifier que l'utilisateur connecté dispose d'une souscription valide.
    /// 
    /// Tant que l'ID Application App Store n'est pas renseigné, la vérification
    /// renvoie toujours false.
    /// </summary>
    public static class EntitlementValidator
    {
        // ID Application Autodesk (obtenu via le portail App Store).
        private const string AppStoreAppId = "XXXXX";

        private static bool? _cachedResult = null;

        /// <summary>
        /// Vérifie si l'utilisateur connecté dispose d'une souscription valide
        /// pour l'application. Sans ID d'application configuré, retourne false ;
        /// l'appelant décide comment traiter ce cas.
        /// </summary>
        public static bool IsAppStoreEntitled()
        {
            // With the placeholder ID this returns before the cache is touched.
            if (string.IsNullOrEmpty(AppStoreAppId) || AppStoreAppId == "XXXXX")
                return false; // App pas encore publiée

            // The first result is kept for the whole session, including false after a network
            // error, until InvalidateCache is called.
            if (_cachedResult.HasValue) return _cachedResult.Value;

            bool entitled = false;
            try
            {
                // A null app or a user who is not logged in results in false, and that false is
                // cached.
                var app = ProjectColorState.RevitApp;

                if (app != null && Application.IsLoggedIn)
                {
                    string userId = app.LoginUserId;
                    if (!string.IsNullOrEmpty(userId))
                    {
                        // Query API Autodesk Entitlement service
                        entitled = CheckOnline(AppStoreAppId, userId);
                    }
                }
            }
            catch
            {
                entitled = false;
            }
            _cachedResult = entitled;
            return entitled;
        }

        /// <summary>
        /// Force re-évaluation au prochain appel (ex: post-connexion utilisateur).
        /// </summary>
        public static void InvalidateCache()
        {
            _cachedResult = null;
        }

        private static bool CheckOnline(string appId, string userId)
        {
            try
            {
                // Réponse : {"IsValid":true,...} ou {"IsValid":false}
                string url = $"https://apps.autodesk.com/webservices/checkentitlement?userid={Uri.EscapeDataString(userId)}&appid={Uri.EscapeDataString(appId)}";
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) })
                {
                    var task = http.GetStringAsync(url);
                    // This blocks the calling thread for up to the 6-second timeout.
                    task.Wait();
                    string json = task.Result;
                    // The plain substring test depends on there being no space after the colon.
                    return json.Contains("\"IsValid\":true");
                }
            }
            catch
            {
                return false; // en cas d'erreur réseau : non entitled
            }
        }
    }
}
