/*
 * Signs the user in to the portal and keeps the session across host restarts. SignInAsync posts
 * the address and password once to {PortalUrl}/api/plugin/v1/session; the reply carries a bearer
 * token, its expiry, the user and the projects with their rights. That reply, never the password,
 * is written to the user's local application data folder, so RestoreAsync can renew it through
 * session/refresh after a restart. RefreshAsync returns null when the portal refuses to renew the
 * token, and SignOut forgets the saved session. Portal refusals arrive as {error, message} bodies
 * whose text is shown to the user as it stands.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Lanrilor.Bcf.Core
{
    /// <summary>Connexion au portail : seul le jeton de session est conservé, jamais le mot de passe.</summary>
    public sealed class PortalAuthService
    {
        /// <summary>
        /// Environment variable naming the portal when the host passes no address.
        /// </summary>
        public const string ConfigurationName = "LANRILOR_PORTAL_URL";
        public const string DefaultPortalUrl = "https://lanrilor.com";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        readonly string _sessionPath;

        public PortalAuthService(string portalUrl)
        {
            // The given address wins, then the environment setting, then the product default;
            // trailing slashes are trimmed because every call appends a path beginning with '/'.
            var configured = new[] { portalUrl, Environment.GetEnvironmentVariable(ConfigurationName), DefaultPortalUrl }.First(value => !string.IsNullOrWhiteSpace(value)).Trim().TrimEnd('/');
            Uri uri;
            if (!Uri.TryCreate(configured, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                throw new InvalidOperationException("L'adresse du portail LANRILOR est invalide : " + configured);
            PortalUrl = configured;
            _sessionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRILOR", "BCF Manager", "portal-session.json");
        }

        public string PortalUrl { get; }

        public async Task<PortalIdentity> SignInAsync(string email, string password)
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                throw new InvalidOperationException("Renseignez votre adresse et votre mot de passe.");
            try
            {
                var session = await PostAsync("/session", null, new { email = email.Trim(), password }).ConfigureAwait(false);
                if (session == null) throw new InvalidOperationException("Le portail n'a pas confirmé la connexion.");
                return Save(session);
            }
            catch (WebException exception) { throw Failure(exception); }
        }

        /// <summary>
        /// Renews the saved session; null when nothing is saved or the portal refuses it. When the
        /// portal cannot be reached, a saved session that has not expired is returned as it is.
        /// </summary>
        public async Task<PortalIdentity> RestoreAsync()
        {
            var saved = Load();
            if (saved == null) return null;
            var identity = ToIdentity(saved);
            try { return await RefreshAsync(identity).ConfigureAwait(false); }
            catch (InvalidOperationException) when (identity.ExpiresAtUtc > DateTime.UtcNow) { return identity; }
        }

        public async Task<PortalIdentity> RefreshAsync(PortalIdentity identity)
        {
            if (identity == null || string.IsNullOrWhiteSpace(identity.Token)) return null;
            try
            {
                var session = await PostAsync("/session/refresh", identity.Token, new { }).ConfigureAwait(false);
                if (session != null) return Save(session);
            }
            catch (WebException exception)
            {
                var status = (exception.Response as HttpWebResponse)?.StatusCode;
                if (status != HttpStatusCode.Unauthorized && status != HttpStatusCode.Forbidden) throw Failure(exception);
                exception.Response.Dispose();
            }
            // A refused renewal ends the saved session too, so the next start asks for the
            // password instead of retrying a dead token.
            var saved = Load();
            if (saved != null && saved.token == identity.Token) SignOut();
            return null;
        }

        public void SignOut()
        {
            try { if (File.Exists(_sessionPath)) File.Delete(_sessionPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Posts JSON with an optional bearer token; a reply without ok and a token gives null.
        /// </summary>
        async Task<SessionEnvelope> PostAsync(string path, string token, object body)
        {
            var request = (HttpWebRequest)WebRequest.Create(PortalUrl + "/api/plugin/v1" + path);
            request.Method = "POST"; request.Accept = "application/json"; request.ContentType = "application/json; charset=utf-8";
            request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
            request.ContentLength = bytes.Length;
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                var session = Json.Deserialize<SessionEnvelope>(await reader.ReadToEndAsync().ConfigureAwait(false));
                return session != null && session.ok && !string.IsNullOrWhiteSpace(session.token) && session.user != null ? session : null;
            }
        }

        /// <summary>
        /// The portal's own message is preferred, then its error field; an unreachable portal gets
        /// a message naming the address.
        /// </summary>
        InvalidOperationException Failure(WebException exception)
        {
            var response = exception.Response as HttpWebResponse;
            if (response == null) return new InvalidOperationException("Portail LANRILOR injoignable (" + PortalUrl + "). Vérifiez votre connexion puis réessayez.", exception);
            var message = string.Empty;
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                try { var error = Json.Deserialize<PortalAuthError>(reader.ReadToEnd()); message = !string.IsNullOrWhiteSpace(error?.message) ? error.message : error?.error; }
                catch { }
            }
            return new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "Connexion refusée par le portail (" + (int)response.StatusCode + ")." : message, exception);
        }

        PortalIdentity Save(SessionEnvelope session)
        {
            session.portalUrl = PortalUrl;
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath));
            File.WriteAllText(_sessionPath, Json.Serialize(session), new UTF8Encoding(false));
            return ToIdentity(session);
        }

        /// <summary>
        /// A missing or unreadable file, or a session saved for another portal, gives null.
        /// </summary>
        SessionEnvelope Load()
        {
            try
            {
                if (!File.Exists(_sessionPath)) return null;
                var session = Json.Deserialize<SessionEnvelope>(File.ReadAllText(_sessionPath, Encoding.UTF8));
                return session != null && session.user != null && !string.IsNullOrWhiteSpace(session.token) && string.Equals(session.portalUrl, PortalUrl, StringComparison.OrdinalIgnoreCase) ? session : null;
            }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        static PortalIdentity ToIdentity(SessionEnvelope session)
        {
            return new PortalIdentity
            {
                Id = session.user.id, Name = session.user.name, Email = session.user.email, Token = session.token,
                ExpiresAtUtc = Date(session.expiresAt), CreatedAt = Date(session.user.createdAt),
                Projects = (session.projects ?? new SessionProject[0]).Where(project => project != null && !string.IsNullOrWhiteSpace(project.id)).Select(project => new PortalProjectAccess
                {
                    Id = project.id, MetronomeId = project.metronomeId, Code = project.code, Name = project.name,
                    DisplayName = string.IsNullOrWhiteSpace(project.displayName) ? project.name : project.displayName,
                    Company = project.company, Role = project.role, Lots = project.lots ?? new string[0],
                    CanEditTopics = project.canEditTopics, CanCommentTopics = project.canCommentTopics, CanValidateTopics = project.canValidateTopics,
                    CanDeleteTopics = project.canDeleteTopics, CanEditReports = project.canEditReports, CanPublishReports = project.canPublishReports
                }).ToList()
            };
        }

        static DateTime Date(string value)
        {
            DateTime parsed;
            return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out parsed) ? parsed : default(DateTime);
        }

        /// <summary>
        /// Wire shape of a sign-in or refresh reply, also the saved session file (plus portalUrl).
        /// </summary>
        sealed class SessionEnvelope
        {
            public bool ok { get; set; }
            public string portalUrl { get; set; }
            public string token { get; set; }
            public string expiresAt { get; set; }
            public SessionUser user { get; set; }
            public SessionProject[] projects { get; set; }
        }
        sealed class SessionUser { public string id { get; set; } public string name { get; set; } public string email { get; set; } public string createdAt { get; set; } }
        sealed class SessionProject
        {
            public string id { get; set; }
            public string metronomeId { get; set; }
            public string code { get; set; }
            public string name { get; set; }
            public string displayName { get; set; }
            public string company { get; set; }
            public string role { get; set; }
            public string[] lots { get; set; }
            public bool canEditTopics { get; set; }
            public bool canCommentTopics { get; set; }
            public bool canValidateTopics { get; set; }
            public bool canDeleteTopics { get; set; }
            public bool canEditReports { get; set; }
            public bool canPublishReports { get; set; }
        }
        sealed class PortalAuthError { public string error { get; set; } public string message { get; set; } }
    }
}
