using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Mibera.Client
{
    // Le serveur est la seule autorité sur tout ce qui a une conséquence : la ligue, la
    // partie, le résultat. Aucun état de jeu n'est reconnu hors de ces réponses.
    public static class Api
    {
        // L'invité n'a rien à configurer : l'écran multijoueur pointe par défaut sur cette adresse.
        public const string DefaultServer = "https://api.jeux.example/mibera";

        // Page de confidentialité : l'unique URL à donner à un magasin.
        public const string PrivacyUrl = "https://api.jeux.example/legal/mibera/privacy/";

        /// <summary>
        /// Settable at runtime, so the multiplayer screen can point to another server.
        /// </summary>
        public static string Server { get; set; } = DefaultServer;

        // Le profil du Joueur (OPTIONS §3a). Jusqu'à l'identification proprement dite,
        // c'est un identifiant stable tiré de l'appareil. Le serveur est la seule autorité :
        // rien de ceci ne décide d'un gain dans le client.
        public static string ProfileId
        {
            get
            {
                // Les tests passent par `-profile` : deux clients sur la même machine se
                // partagent le disque. Inatteignable sans la ligne de commande.
                // Lu puis, si vide, généré et gardé.
                var forced = GameApp.Arg("-profile");
                if (!string.IsNullOrEmpty(forced)) return forced;
                var id = PlayerPrefs.GetString("mibera.profile", "");
                // A missing or too short stored id is replaced by a fresh GUID in "N" form: 32 hex
                // digits with no dashes. The new id is saved at once, so later reads return the
                // same value.
                if (id.Length < 8) { id = Guid.NewGuid().ToString("N"); PlayerPrefs.SetString("mibera.profile", id); PlayerPrefs.Save(); }
                return id;
            }
        }

        /// <summary>
        /// Names are sent camelCase and null fields are left out. For example, a claim with no
        /// deviceId sends only previousToken.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        // -- appels -----------------------------------------------------------

        public static Task<ProfileDto> Profile() => Post<ProfileDto>("/api/profile", new { id = ProfileId });

        // La saison en cours, les récompenses reçues depuis la dernière visite, et la ligue
        // l'après-saison.
        public static Task<SeasonDto> Season() => Get<SeasonDto>("/api/season");

        // L'écran des saisons a été vu : ce qui est montré une fois l'est pour de bon.
        public static Task<ProfileDto> AckSeason() => Post<ProfileDto>("/api/profile/season/ack", new { id = ProfileId });

        // Unifier l'appareil ou la session d'avant avec le compte.
        // `keep` ("other" | "account") : la préférence adressée au serveur dans le cas du conflit seul.
        public static Task<ClaimDto> Claim(string deviceId, string previousToken, string keep = null)
            => Post<ClaimDto>("/api/account/claim", new { deviceId = deviceId, previousToken = previousToken, keep = keep });

        // Le pseudo choisi en fin de saison (OPTIONS §3d). Serveur arbitre : seul ce qu'il
        // renvoie fait foi.
        public static Task<NameResult> SetName(string name) => Post<NameResult>("/api/profile/name", new { id = ProfileId, name = name });

        /// <summary>
        /// Here the profile travels in the query string rather than in a body.
        /// </summary>
        public static Task<LeaderboardDto> Leaderboard() => Get<LeaderboardDto>("/api/leaderboard?id=" + ProfileId);

        // Supprime le profil sur le serveur, puis le client oublie son identifiant de profil.
        public static async Task DeleteProfile()
        {
            await Post<object>("/api/profile/delete", new { id = ProfileId });
            // The local id is forgotten only if the server call succeeded, because a failure
            // throws before this line. The next ProfileId read then creates a new one.
            PlayerPrefs.DeleteKey("mibera.profile");
            PlayerPrefs.Save();
        }

        // La collection sur le serveur. Tous passent par le jeton.
        public static Task<CollectionDto> Collection() => Post<CollectionDto>("/api/collection", new { id = ProfileId });
        public static Task<CollectionResult> UnlockChest(int slot) => Post<CollectionResult>("/api/chest/unlock", new { id = ProfileId, slot });
        public static Task<ChestOpenResult> OpenChest(int slot) => Post<ChestOpenResult>("/api/chest/open", new { id = ProfileId, slot });
        public static Task<CollectionResult> Upgrade(string hero) => Post<CollectionResult>("/api/hero/upgrade", new { id = ProfileId, hero });

        public static Task<QueueTicket> Queue(string mode) => Post<QueueTicket>("/api/queue", new { id = ProfileId, mode = mode });
        public static Task<QueueStatus> QueueStatus(string ticket) => Get<QueueStatus>("/api/queue/" + ticket);
        public static Task CancelQueue(string ticket) => Send<object>("DELETE", "/api/queue/" + ticket, null);

        public static Task<StateDto> State(string token) => Get<StateDto>("/api/match/" + token + "/state");

        // L'action jouée : la réponse du SERVEUR est celle qui fait foi.
        public static Task<ActionResult> Act(string token, object action)
            => Post<ActionResult>("/api/match/" + token + "/action", action);

        public static Task Ready(string token, int round) => Post<object>("/api/match/" + token + "/ready", new { round });
        public static Task<ActionResult> Forfeit(string token) => Post<ActionResult>("/api/match/" + token + "/forfeit", new { });

        // Le récit d'une manche, rejouable à volonté : délai d'attente plus long.
        public static Task<RoundResult> Round(string token, int round) => Get<RoundResult>("/api/match/" + token + "/round/" + round, 35);

        public static Task<T> Get<T>(string path, int timeout = 10) => Send<T>("GET", path, null, timeout);
        public static Task<T> Post<T>(string path, object body) => Send<T>("POST", path, body);

        private static async Task<T> Send<T>(string method, string path, object body, int timeout = 10, bool retried = false)
        {
            using (var req = new UnityWebRequest(Server + path, method))
            {
                // Toujours poser le jeton si l'on en a un.
                var token = await Auth.Token();
                if (token != null) req.SetRequestHeader("Authorization", "Bearer " + token);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = timeout;
                req.SetRequestHeader("X-Mibera-Client", Updater.Tag);
                if (body != null)
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, Json)));
                    req.SetRequestHeader("Content-Type", "application/json");
                }
                var op = req.SendWebRequest();
                while (!op.isDone) await Task.Yield();

                // 401 alors qu'un jeton a bien été posé : le jeton en mémoire est périmé alors que
                // Auth croyait encore à la validité (ex. appareil réveillé après l'expiration). Un
                // seul nouvel essai, avec jeton tout juste rafraîchi — le `retried` empêche toute
                // boucle infinie sur un 401 persistant, légitime lui (un match qui n'est plus à soi).
                if (req.responseCode == 401 && token != null && !retried)
                {
                    await Auth.ForceRefresh();
                    // A second 401 falls through to the error below, with status 401 in the
                    // exception.
                    return await Send<T>(method, path, body, timeout, retried: true);
                }
                if (req.result != UnityWebRequest.Result.Success)
                    throw new ApiException(method + " " + path + " : " + req.error, req.responseCode);
                // Callers typed as object and empty 204 replies get null without parsing the body.
                if (req.responseCode == 204 || typeof(T) == typeof(object)) return default;
                return JsonConvert.DeserializeObject<T>(req.downloadHandler.text, Json);
            }
        }
    }

    public sealed class ApiException : Exception
    {
        public readonly long Status;
        public ApiException(string message, long status) : base(message) { Status = status; }
    }

    // L'état affiché après l'authentification du téléphone auprès du serveur.
    public sealed class AccountInfo
    {
        public string Id;
        public string Email;          // null tant qu'aucun courriel n'est lié au compte
        public bool Anonymous;
        public System.Collections.Generic.List<string> Providers = new System.Collections.Generic.List<string>();
    }
}
