using System;
using System.IO;
using System.Globalization;
using UnityEngine;

namespace TacticsGame.Network.Identity
{
    /// <summary>
    /// Client-side persistence for the username the player last logged in
    /// with. Stored at Application.persistentDataPath/client_login.json.
    ///
    /// The TacticsAuthenticator (see TacticsAuthenticator.cs) reads this
    /// file on client start to embed the username in its
    /// IdentityRequestMessage.
    /// </summary>
    public static class ClientLoginFile
    {
        public const string FileName = "client_login.json";

        private static string Path => System.IO.Path.Combine(Application.persistentDataPath, FileName);

        /// <summary>
        /// Read the previously-stored username. Returns false (and leaves
        /// username unset) on first launch, on read errors, or on any
        /// malformed JSON.
        /// </summary>
        public static bool TryGet(out string username)
        {
            username = null;
            try
            {
                var p = Path;
                // A missing file is the normal first-launch case, so it returns false without
                // logging.
                if (!File.Exists(p)) return false;
                var json = File.ReadAllText(p);
                if (string.IsNullOrWhiteSpace(json)) return false;
                // JsonUtility maps by field name, so renaming Payload fields stops older saved
                // files from loading.
                var payload = JsonUtility.FromJson<Payload>(json);
                if (payload == null) return false;
                if (string.IsNullOrWhiteSpace(payload.username)) return false;
                username = payload.username;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ClientLoginFile] TryGet failed: {e.Message}");
                return false;
            }
        }

        public static void Save(string username)
        {
            // Validated outside the try so a bad argument is not logged as a save failure.
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("Username is required", nameof(username));
            try
            {
                // savedAtUtc is written as an invariant round-trip timestamp; TryGet never reads
                // it.
                var payload = new Payload
                {
                    username  = username,
                    savedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                };
                var json = JsonUtility.ToJson(payload);
                File.WriteAllText(Path, json);
            }
            catch (Exception e)
            {
                Debug.LogError($"[ClientLoginFile] Save failed: {e.Message}");
                // Unlike TryGet and Clear, Save rethrows so the caller learns the username was not
                // stored.
                throw;
            }
        }

        /// <summary>
        /// Remove the saved login. No-op when the file doesn't exist.
        /// </summary>
        public static void Clear()
        {
            try
            {
                var p = Path;
                if (File.Exists(p)) File.Delete(p);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ClientLoginFile] Clear failed: {e.Message}");
            }
        }

        /// <summary>
        /// JsonUtility only serializes [Serializable] types and their public fields.
        /// </summary>
        [Serializable]
        private class Payload
        {
            public string username;
            public string savedAtUtc;
        }
    }
}
