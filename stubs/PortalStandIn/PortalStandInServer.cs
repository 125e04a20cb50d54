/*
 * STAND-IN for the LANRILOR portal, not the real service. A small HttpListener server on
 * 127.0.0.1 that serves the plug-in API the client code calls: sign-in and refresh, the BCF
 * register (phases, register, assets, comments, attachments, views, resolution, deletion), the
 * shared report, model revisions with a TUS 1.0.0 resumable channel it serves itself, floor plans
 * and plug-in updates. Accounts, projects and roles come from seed.json beside it; reference data
 * comes from the METRONOME CSVs in metronome/. What it is sent is kept in memory, and in a data
 * folder when one is given (state.json and blobs/), and every answer is computed from that.
 * Signed HTTPS storage URLs (R2 multipart, signed PUT, plan PDFs) are not offered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.FileIO;
using J = System.Collections.Generic.Dictionary<string, object>;

namespace PortalStandIn
{
    public sealed class PortalStandInServer : IDisposable
    {
        const string Api = "/api/plugin/v1/";
        const string Tus = "/storage/v1/upload/resumable";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly string[] AllPhases = { "APS", "APD", "PRO", "DCE", "SYN", "EXE", "DOE" };
        static readonly Dictionary<string, string> AttachmentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".pdf"] = "application/pdf", [".txt"] = "text/plain", [".csv"] = "text/csv",
            [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document", [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        };
        readonly string _root, _data;
        readonly object _gate = new object();
        readonly J _seed;
        readonly J _state;
        readonly Dictionary<string, byte[]> _memoryBlobs = new Dictionary<string, byte[]>();
        HttpListener _listener;

        /// <summary>root holds seed.json, metronome/ and the plan previews (default: beside this assembly); dataFolder is optional.</summary>
        public PortalStandInServer(string root = null, string dataFolder = null)
        {
            _root = root ?? Path.GetDirectoryName(new Uri(typeof(PortalStandInServer).Assembly.CodeBase).LocalPath);
            _data = string.IsNullOrWhiteSpace(dataFolder) ? null : Path.GetFullPath(dataFolder);
            _seed = (J)Json.DeserializeObject(File.ReadAllText(Path.Combine(_root, "seed.json"), Encoding.UTF8));
            var statePath = _data == null ? null : Path.Combine(_data, "state.json");
            _state = statePath != null && File.Exists(statePath) ? (J)Json.DeserializeObject(File.ReadAllText(statePath, Encoding.UTF8)) : new J();
        }

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }
        /// <summary>Folder whose newest package is announced by plugin-updates/manifest.json.</summary>
        public string UpdatesFolder { get { return Path.Combine(_data ?? _root, "updates"); } }
        /// <summary>Plan PDFs already in storage, named by their sha256 (the stand-in has no HTTPS storage to receive them).</summary>
        public string PlanPdfFolder { get { return Path.Combine(_data ?? _root, "plan-pdfs"); } }

        public void Start(int port)
        {
            Port = port;
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            var listener = _listener;
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    Task.Run(() => Handle(context));
                }
            }) { IsBackground = true, Name = "PortalStandIn" }.Start();
        }

        public void Stop()
        {
            var listener = _listener; _listener = null;
            if (listener == null) return;
            try { listener.Stop(); listener.Close(); } catch { }
        }

        public void Dispose() { Stop(); }

        sealed class Refusal : Exception
        {
            public readonly int Status;
            public Refusal(int status, string message) : base(message) { Status = status; }
        }

        sealed class Member
        {
            public J User, Project, Rights; public string Role, Token;
            public bool Can(string right) { return Rights != null && Rights.ContainsKey(right) && true.Equals(Rights[right]); }
            public bool Contributor { get { return string.Equals(Role, "company_contributor", StringComparison.OrdinalIgnoreCase); } }
        }

        void Handle(HttpListenerContext context)
        {
            try
            {
                lock (_gate)
                {
                    Route(context);
                    if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD") Save();
                }
            }
            catch (Refusal refusal) { Reply(context, refusal.Status, new J { ["ok"] = false, ["error"] = refusal.Message, ["message"] = refusal.Message }); }
            catch (Exception exception) { try { Reply(context, 500, new J { ["ok"] = false, ["error"] = exception.Message, ["message"] = "Erreur interne du portail de substitution : " + exception.Message }); } catch { } }
            finally { try { context.Response.Close(); } catch { } }
        }

        void Route(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            if (path.StartsWith(Tus, StringComparison.Ordinal)) { ServeTus(context, path.Substring(Tus.Length).Trim('/')); return; }
            if (path.StartsWith("/plugin-updates/", StringComparison.Ordinal)) { ServeUpdates(context, Uri.UnescapeDataString(path.Substring(16))); return; }
            if (!path.StartsWith(Api, StringComparison.Ordinal)) throw new Refusal(404, "Adresse inconnue du portail.");
            var segments = path.Substring(Api.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            var method = context.Request.HttpMethod;
            if (segments[0] == "session") { ServeSession(context, segments.Length > 1 ? segments[1] : string.Empty); return; }
            if (segments[0] != "projects" || segments.Length < 3) throw new Refusal(404, "Adresse inconnue du portail.");
            var member = Authorize(context, segments[1]);
            var tail = string.Join("/", segments.Skip(2));
            if (tail == "bcf/phases" && method == "GET") { Reply(context, 200, new J { ["phaseIsolation"] = true, ["legacyPhase"] = S(member.Project, "legacyPhase") ?? "SYN", ["phases"] = ProjectPhases(member.Project) }); return; }
            if (segments[2] == "bcf") { ServeRegister(context, member, segments.Skip(3).ToArray()); return; }
            if (segments[2] == "bcf-assets" && segments.Length == 4) { ServeBlob(context, member, "asset", segments[3]); return; }
            if (segments[2] == "bcf-attachments" && segments.Length == 4) { ServeBlob(context, member, "attachment", segments[3]); return; }
            if (tail == "reports/current") { ServeReport(context, member); return; }
            if (segments[2] == "model-revisions") { ServeModels(context, member, segments.Length > 3 ? segments[3] : string.Empty); return; }
            if (tail == "floor-plans") { ServePlans(context, member); return; }
            throw new Refusal(404, "Adresse inconnue du portail.");
        }

        // ---- sign-in ----

        void ServeSession(HttpListenerContext context, string action)
        {
            if (context.Request.HttpMethod != "POST") throw new Refusal(405, "Méthode non prise en charge.");
            J account;
            if (action == string.Empty)
            {
                var body = Body(context);
                account = List(_seed, "accounts").Cast<J>().FirstOrDefault(item => string.Equals(S(item, "email"), (S(body, "email") ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
                if (account == null || S(account, "password") != S(body, "password"))
                    throw new Refusal(401, "Adresse e-mail ou mot de passe incorrect.");
            }
            else if (action == "refresh")
            {
                var token = BearerToken(context);
                var session = token == null ? null : Obj(Obj(_state, "sessions"), token, false);
                if (session == null || Date(S(session, "expiresAt")) <= DateTime.UtcNow) throw new Refusal(401, "Session expirée — reconnectez-vous.");
                // The renewed token does not revoke the current one, which other hosts of the
                // same user may still hold until it expires.
                account = Account(S(session, "userId"));
            }
            else throw new Refusal(404, "Adresse inconnue du portail.");
            var newToken = Hex(Guid.NewGuid().ToByteArray()) + Hex(Guid.NewGuid().ToByteArray());
            var expires = DateTime.UtcNow.AddMinutes(Convert.ToDouble(_seed.ContainsKey("tokenMinutes") ? _seed["tokenMinutes"] : 480)).ToString("o");
            Obj(_state, "sessions")[newToken] = new J { ["userId"] = S(account, "id"), ["expiresAt"] = expires };
            var projects = List(account, "projects").Cast<J>().Select(link =>
            {
                var project = Project(S(link, "id"));
                var rights = Obj(Obj(_seed, "roles"), S(link, "role") ?? string.Empty, false) ?? new J();
                var access = new J
                {
                    ["id"] = S(project, "id"), ["metronomeId"] = S(project, "metronomeId"), ["code"] = S(project, "code"), ["name"] = S(project, "name"),
                    ["displayName"] = S(project, "displayName"), ["company"] = S(account, "company"), ["role"] = S(link, "role"),
                    ["lots"] = Companies(project).Where(company => string.Equals(S(company, "name"), S(account, "company"), StringComparison.OrdinalIgnoreCase)).SelectMany(company => List(company, "lots")).ToArray()
                };
                foreach (var right in rights) access[right.Key] = right.Value;
                return access;
            }).ToArray();
            Reply(context, 200, new J
            {
                ["ok"] = true, ["token"] = newToken, ["expiresAt"] = expires,
                ["user"] = new J { ["id"] = S(account, "id"), ["name"] = S(account, "name"), ["email"] = S(account, "email"), ["createdAt"] = S(account, "createdAt") },
                ["projects"] = projects
            });
        }

        Member Authorize(HttpListenerContext context, string projectId)
        {
            var token = BearerToken(context);
            var session = token == null ? null : Obj(Obj(_state, "sessions"), token, false);
            if (session == null || Date(S(session, "expiresAt")) <= DateTime.UtcNow) throw new Refusal(401, "Session expirée — reconnectez-vous.");
            var project = List(_seed, "projects").Cast<J>().FirstOrDefault(item => S(item, "id") == projectId);
            if (project == null) throw new Refusal(404, "Affaire inconnue du portail.");
            var user = Account(S(session, "userId"));
            var link = List(user, "projects").Cast<J>().FirstOrDefault(item => S(item, "id") == projectId);
            if (link == null) throw new Refusal(403, "Vous n'avez pas accès à cette affaire.");
            return new Member { User = user, Project = project, Role = S(link, "role"), Rights = Obj(Obj(_seed, "roles"), S(link, "role") ?? string.Empty, false), Token = token };
        }

        static void Require(bool allowed, string message) { if (!allowed) throw new Refusal(403, message); }

        // ---- BCF register ----

        string Phase(HttpListenerContext context, Member member)
        {
            var phase = (context.Request.Headers["X-Lanrilor-BCF-Phase"] ?? string.Empty).Trim().ToUpperInvariant();
            if (!AllPhases.Contains(phase)) throw new Refusal(400, "Phase BCF absente ou invalide.");
            if (!ProjectPhases(member.Project).Contains(phase)) throw new Refusal(409, "La phase " + phase + " n'est pas ouverte pour cette affaire.");
            return phase;
        }

        static string[] ProjectPhases(J project)
        {
            var phases = List(project, "phases").Select(Convert.ToString).ToArray();
            return phases.Length == 0 ? AllPhases : phases;
        }

        J Register(Member member, string phase, bool create)
        {
            var registers = Obj(_state, "registers");
            var key = S(member.Project, "id") + "|" + phase;
            var register = Obj(registers, key, false);
            if (register == null && create)
                registers[key] = register = new J { ["projectId"] = S(member.Project, "id"), ["sessionId"] = string.Empty, ["sessionName"] = string.Empty, ["phase"] = phase, ["revision"] = 0L, ["updatedAt"] = string.Empty, ["topics"] = new List<object>(), ["deletedTopics"] = new List<object>() };
            return register;
        }

        static void Touch(J register, Member member, long requested = 0)
        {
            register["revision"] = Math.Max(Math.Max(requested, Num(register, "revision") + 1), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            register["updatedAt"] = Now();
            register["updatedBy"] = S(member.User, "name");
        }

        J Topic(J register, string topicId)
        {
            var topic = register == null ? null : List(register, "topics").Cast<J>().FirstOrDefault(item => S(item, "id") == topicId);
            if (topic == null) throw new Refusal(404, "Sujet introuvable dans le registre partagé.");
            return topic;
        }

        void ServeRegister(HttpListenerContext context, Member member, string[] rest)
        {
            var method = context.Request.HttpMethod;
            var phase = Phase(context, member);
            if (rest.Length == 0 && method == "GET")
            {
                var register = Register(member, phase, false);
                if (register == null) { Reply(context, 200, new J { ["ok"] = false, ["phaseIsolation"] = true, ["phase"] = phase, ["error"] = "Aucun registre publié pour cette phase.", ["message"] = "Aucun registre publié pour cette phase." }); return; }
                var context2d = context.Request.QueryString["context"];
                var topics = List(register, "topics").Cast<J>().Where(topic => string.IsNullOrEmpty(context2d) || (context2d == "2d") == (S(topic, "contextKind") == "2d")).ToArray();
                var snapshot = new J(register) { ["topics"] = topics, ["referenceData"] = new J { ["areas"] = Areas(member.Project), ["companies"] = Companies(member.Project) } };
                Reply(context, 200, new J { ["ok"] = true, ["phaseIsolation"] = true, ["phase"] = phase, ["snapshot"] = snapshot });
                return;
            }
            if (rest.Length == 0 && method == "PUT") { PublishRegister(context, member, phase); return; }
            if (rest.Length == 0 && method == "DELETE")
            {
                Require(member.Can("canDeleteTopics") && !member.Contributor, "Seul un administrateur désigné peut supprimer définitivement un sujet.");
                var register = Register(member, phase, false);
                var ids = new HashSet<string>(List(Body(context), "topicIds").Select(Convert.ToString), StringComparer.OrdinalIgnoreCase);
                var removed = register == null ? new List<J>() : List(register, "topics").Cast<J>().Where(topic => ids.Contains(S(topic, "id"))).ToList();
                foreach (var topic in removed)
                {
                    List(register, "topics").Remove(topic);
                    List(register, "deletedTopics").Add(new J { ["id"] = S(topic, "id"), ["deletedAt"] = Now(), ["deletedBy"] = S(member.User, "name") });
                }
                if (removed.Count > 0) Touch(register, member);
                Reply(context, 200, new J { ["ok"] = true, ["deleted"] = removed.Count });
                return;
            }
            var action = rest.Length > 0 ? rest[0] : string.Empty;
            Require(member.Can("canCommentTopics"), "Votre profil ne peut pas contribuer à ce sujet.");
            if (action == "comments") { ServeComment(context, member, phase, rest.Length > 1 ? rest[1] : null); return; }
            var body = Body(context);
            var target = Register(member, phase, false);
            var topicItem = Topic(target, (S(body, "topicId") ?? string.Empty).Trim());
            if (action == "views" && method == "POST")
            {
                var viewpoint = Obj(body, "viewpoint", false) ?? throw new Refusal(400, "La vue est requise.");
                RequireAssets(member, new[] { S(viewpoint, "snapshotAssetId"), S(viewpoint, "viewStateAssetId") });
                var viewpoints = List(topicItem, "viewpoints");
                viewpoints.RemoveAll(item => S((J)item, "guid") == S(viewpoint, "guid"));
                viewpoint["index"] = viewpoints.Count;
                viewpoints.Add(viewpoint);
                if (!string.IsNullOrWhiteSpace(S(viewpoint, "snapshotAssetId")) && !List(topicItem, "imageAssetIds").Contains(S(viewpoint, "snapshotAssetId"))) List(topicItem, "imageAssetIds").Add(S(viewpoint, "snapshotAssetId"));
                if (!string.IsNullOrWhiteSpace(S(body, "comment")))
                    List(topicItem, "comments").Add(NewComment(member, Guid.NewGuid().ToString(), S(body, "comment"), S(viewpoint, "guid"), new List<object>()));
                Touch(target, member);
                Reply(context, 200, new J { ["ok"] = true, ["viewpoint"] = viewpoint });
                return;
            }
            if (action == "resolution" && method == "POST")
            {
                topicItem["resolutionProposedAt"] = Now();
                topicItem["resolutionProposedBy"] = S(member.User, "name");
                Touch(target, member);
                Reply(context, 200, new J { ["ok"] = true, ["topicId"] = S(topicItem, "id"), ["resolutionProposedAt"] = topicItem["resolutionProposedAt"] });
                return;
            }
            throw new Refusal(404, "Adresse inconnue du portail.");
        }

        void PublishRegister(HttpListenerContext context, Member member, string phase)
        {
            Require(member.Can("canEditTopics") && !member.Contributor, "Votre profil ne peut pas publier le registre de cette affaire.");
            var body = Body(context);
            if (S(body, "schema") != "lanrilor-shared-bcf/1") throw new Refusal(400, "Format de registre non reconnu.");
            if (S(body, "projectId") != S(member.Project, "id") || !string.Equals(S(body, "phase"), phase, StringComparison.OrdinalIgnoreCase))
                throw new Refusal(409, "Le registre envoyé n'appartient pas à cette affaire ou à cette phase.");
            var incoming = List(body, "topics").Cast<J>().ToList();
            RequireAssets(member, incoming.SelectMany(topic => List(topic, "viewpoints").Cast<J>()).SelectMany(viewpoint => new[] { S(viewpoint, "snapshotAssetId"), S(viewpoint, "viewStateAssetId") }));
            var register = Register(member, phase, true);
            var topics = List(register, "topics");
            var deleted = new HashSet<string>(List(register, "deletedTopics").Cast<J>().Select(item => S(item, "id")), StringComparer.OrdinalIgnoreCase);
            foreach (var topic in incoming.Where(item => !string.IsNullOrWhiteSpace(S(item, "id")) && !deleted.Contains(S(item, "id"))))
            {
                var index = topics.FindIndex(item => S((J)item, "id") == S(topic, "id"));
                var existing = index < 0 ? null : (J)topics[index];
                // Newer topic fields win; comments and views contributed on the portal meanwhile
                // are kept, and a comment present on both sides keeps its latest state.
                var winner = existing == null || Date(S(topic, "updatedAt")) >= Date(S(existing, "updatedAt")) ? topic : existing;
                var loser = ReferenceEquals(winner, topic) ? existing : topic;
                if (loser != null)
                {
                    winner["comments"] = Union(List(existing, "comments"), List(topic, "comments"), "id", (a, b) => Stamp(b) > Stamp(a) ? b : a);
                    winner["viewpoints"] = Union(List(existing, "viewpoints"), List(topic, "viewpoints"), "guid", (a, b) => ReferenceEquals(winner, topic) ? b : a);
                    foreach (var key in new[] { "resolutionProposedAt", "resolutionProposedBy" }) if (existing.ContainsKey(key)) winner[key] = existing[key];
                }
                if (index < 0) topics.Add(winner); else topics[index] = winner;
            }
            register["sessionId"] = S(body, "sessionId") ?? string.Empty;
            register["sessionName"] = S(body, "sessionName") ?? string.Empty;
            Touch(register, member, Num(body, "revision"));
            Reply(context, 200, new J { ["ok"] = true, ["revision"] = register["revision"], ["updatedAt"] = register["updatedAt"], ["topicCount"] = topics.Count });
        }

        static List<object> Union(List<object> server, List<object> sent, string key, Func<J, J, J> pick)
        {
            var result = server.Cast<J>().ToList();
            foreach (var item in sent.Cast<J>())
            {
                var index = result.FindIndex(existing => S(existing, key) == S(item, key));
                if (index < 0) result.Add(item); else result[index] = pick(result[index], item);
            }
            return result.Cast<object>().ToList();
        }

        static DateTime Stamp(J comment)
        {
            return new[] { Date(S(comment, "createdAt")), Date(S(comment, "modifiedAt")), Date(S(comment, "deletedAt")) }.Max();
        }

        void ServeComment(HttpListenerContext context, Member member, string phase, string commentId)
        {
            var method = context.Request.HttpMethod;
            var body = Body(context);
            var register = Register(member, phase, false);
            var topic = Topic(register, (S(body, "topicId") ?? string.Empty).Trim());
            var comments = List(topic, "comments");
            var attachments = List(body, "attachments");
            if (method == "POST" && commentId == null)
            {
                if (string.IsNullOrWhiteSpace(S(body, "body")) && attachments.Count == 0) throw new Refusal(400, "Le commentaire doit contenir un texte ou une pièce jointe.");
                RequireAttachments(member, new[] { body });
                var id = S(body, "id");
                if (!Guid.TryParse(id, out _)) throw new Refusal(400, "L'identifiant stable du commentaire est requis.");
                var existing = comments.Cast<J>().FirstOrDefault(item => S(item, "id") == id);
                // A repeated POST of the same contribution (a retry after a lost reply) returns
                // the comment already stored.
                if (existing != null && S(existing, "createdByUserId") != S(member.User, "id")) throw new Refusal(409, "Un autre commentaire porte déjà cet identifiant.");
                if (existing == null)
                {
                    comments.Add(existing = NewComment(member, id, S(body, "body"), S(body, "viewpointGuid"), attachments));
                    Touch(register, member);
                }
                Reply(context, 200, new J { ["ok"] = true, ["comment"] = existing });
                return;
            }
            var comment = comments.Cast<J>().FirstOrDefault(item => S(item, "id") == commentId) ?? throw new Refusal(404, "Commentaire introuvable.");
            Require(S(comment, "createdByUserId") == S(member.User, "id"), "Seul l'auteur peut modifier ou supprimer ce commentaire.");
            if (!string.IsNullOrEmpty(S(comment, "deletedAt"))) throw new Refusal(409, "Ce commentaire a déjà été supprimé.");
            if (!SameInstant(S(body, "expectedModifiedAt"), S(comment, "modifiedAt")))
                throw new Refusal(409, "Ce commentaire a été modifié entre-temps sur le portail. Actualisez avant de le modifier.");
            if (method == "PATCH")
            {
                if (string.IsNullOrWhiteSpace(S(body, "body")) && attachments.Count == 0) throw new Refusal(400, "Le commentaire doit contenir un texte ou une pièce jointe.");
                RequireAttachments(member, new[] { body });
                comment["body"] = S(body, "body");
                comment["viewpointGuid"] = S(body, "viewpointGuid") ?? string.Empty;
                comment["attachments"] = attachments;
                comment["modifiedAt"] = Now();
                comment["modifiedAuthor"] = S(member.User, "name");
                comment["modifiedByUserId"] = S(member.User, "id");
            }
            else if (method == "DELETE")
            {
                comment["deletedAt"] = Now();
                comment["deletedByUserId"] = S(member.User, "id");
            }
            else throw new Refusal(405, "Méthode non prise en charge.");
            Touch(register, member);
            Reply(context, 200, new J { ["ok"] = true, ["comment"] = comment });
        }

        static J NewComment(Member member, string id, string text, string viewpointGuid, List<object> attachments)
        {
            return new J
            {
                ["id"] = id, ["author"] = S(member.User, "name"), ["createdAt"] = Now(), ["body"] = (text ?? string.Empty).Trim(), ["viewpointGuid"] = viewpointGuid ?? string.Empty,
                ["createdByUserId"] = S(member.User, "id"), ["modifiedAt"] = null, ["modifiedAuthor"] = null, ["modifiedByUserId"] = null, ["deletedAt"] = null, ["deletedByUserId"] = null,
                ["attachments"] = attachments
            };
        }

        static bool SameInstant(string expected, string actual)
        {
            if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual)) return string.IsNullOrWhiteSpace(expected) && string.IsNullOrWhiteSpace(actual);
            return Date(expected) == Date(actual);
        }

        void RequireAssets(Member member, IEnumerable<string> assetIds)
        {
            foreach (var assetId in assetIds.Where(id => !string.IsNullOrWhiteSpace(id)))
                if (ReadBlob(BlobKey(member, "asset", assetId)) == null) throw new Refusal(422, "La ressource " + assetId + " n'a pas été déposée sur le portail.");
        }

        void RequireAttachments(Member member, IEnumerable<J> comments)
        {
            foreach (var attachment in comments.SelectMany(comment => List(comment, "attachments").Cast<J>()))
                if (ReadBlob(BlobKey(member, "attachment", S(attachment, "assetId") ?? string.Empty)) == null) throw new Refusal(422, "La pièce jointe " + S(attachment, "fileName") + " n'a pas été déposée sur le portail.");
        }

        static string BlobKey(Member member, string kind, string id) { return S(member.Project, "id") + "/" + kind + "/" + id.ToLowerInvariant(); }

        void ServeBlob(HttpListenerContext context, Member member, string kind, string assetId)
        {
            var key = BlobKey(member, kind, assetId);
            var meta = Obj(_state, "blobs");
            if (context.Request.HttpMethod == "GET")
            {
                var stored = ReadBlob(key) ?? throw new Refusal(404, "Ressource introuvable.");
                if (kind == "attachment") Topic(Register(member, Phase(context, member), false), context.Request.QueryString["topicId"] ?? string.Empty);
                Reply(context, 200, stored, S(Obj(meta, key, false), "contentType") ?? "application/octet-stream");
                return;
            }
            if (context.Request.HttpMethod != "PUT") throw new Refusal(405, "Méthode non prise en charge.");
            Require(member.Can("canCommentTopics") || member.Can("canEditTopics"), "Votre profil ne peut pas déposer de ressource.");
            var bytes = ReadBytes(context);
            var computed = "asset-" + Sha256(bytes);
            if (!string.Equals(computed, assetId, StringComparison.OrdinalIgnoreCase)) throw new Refusal(422, "Le contenu reçu ne correspond pas à son empreinte.");
            var contentType = context.Request.ContentType ?? "application/octet-stream";
            var fileName = context.Request.QueryString["fileName"];
            if (kind == "attachment")
            {
                Topic(Register(member, Phase(context, member), false), context.Request.QueryString["topicId"] ?? string.Empty);
                if (bytes.Length > 4 * 1024 * 1024) throw new Refusal(413, "Pièce jointe limitée à 4 Mo.");
                if (!AttachmentTypes.TryGetValue(Path.GetExtension(fileName ?? string.Empty), out contentType)) throw new Refusal(415, "Type de pièce jointe non autorisé.");
            }
            WriteBlob(key, bytes);
            meta[key] = new J { ["contentType"] = contentType, ["byteLength"] = bytes.LongLength, ["fileName"] = fileName };
            Reply(context, 200, new J { ["ok"] = true, ["assetId"] = computed, ["attachment"] = new J { ["id"] = computed, ["assetId"] = computed, ["fileName"] = fileName, ["contentType"] = contentType, ["byteLength"] = bytes.LongLength } });
        }

        // ---- shared report ----

        void ServeReport(HttpListenerContext context, Member member)
        {
            var key = S(member.Project, "id") + "|" + Phase(context, member);
            var reports = Obj(_state, "reports");
            if (context.Request.HttpMethod == "GET") { Reply(context, 200, new J { ["ok"] = true, ["report"] = Obj(reports, key, false) }); return; }
            if (context.Request.HttpMethod != "PUT") throw new Refusal(405, "Méthode non prise en charge.");
            var report = Body(context);
            Require(member.Can("canEditReports"), "Votre profil ne peut pas modifier le compte rendu partagé.");
            if (S(report, "status") == "published") Require(member.Can("canPublishReports"), "Votre profil ne peut pas publier le compte rendu.");
            if (S(report, "schema") != "lanrilor-shared-report/1" || S(report, "projectId") != S(member.Project, "id")) throw new Refusal(400, "Compte rendu non reconnu pour cette affaire.");
            report["revision"] = Math.Max(Num(report, "revision"), Num(Obj(reports, key, false), "revision") + 1);
            report["updatedBy"] = S(member.User, "name");
            reports[key] = report;
            Reply(context, 200, new J { ["ok"] = true, ["report"] = report });
        }

        // ---- model revisions and the resumable channel ----

        void ServeModels(HttpListenerContext context, Member member, string action)
        {
            var method = context.Request.HttpMethod;
            var projectId = S(member.Project, "id");
            var review = Obj(Obj(_state, "reviews"), projectId, false) ?? new J { ["schema"] = "lanrilor-model-review/1", ["projectId"] = projectId, ["revision"] = 0L, ["updatedAt"] = string.Empty, ["modelRevisions"] = new List<object>(), ["observations"] = new List<object>() };
            var sources = Obj(_state, "sources");
            if (action == string.Empty && method == "GET") { Reply(context, 200, new J { ["ok"] = true, ["review"] = review }); return; }
            if (action == "derivative" && method == "GET")
            {
                var revisionIds = List(review, "modelRevisions").Cast<J>().OrderByDescending(item => Num(item, "index")).Select(item => S(item, "id"));
                var source = revisionIds.Select(id => Obj(sources, projectId + "/" + id, false)).FirstOrDefault(item => item != null);
                Reply(context, 200, new J { ["ok"] = true, ["target"] = source == null ? null : new J { ["revisionId"] = S(source, "revisionId"), ["sourceFileId"] = S(source, "sourceFileId"), ["conversionJobId"] = S(source, "conversionJobId"), ["publishedModels"] = List(source, "publishedModels") } });
                return;
            }
            Require(member.Can("canEditTopics") && !member.Contributor, "Votre profil ne peut pas publier une maquette.");
            var body = Body(context);
            var revisions = List(review, "modelRevisions");
            if (action == string.Empty && method == "PUT")
            {
                if (S(body, "schema") != "lanrilor-model-review/1" || S(body, "projectId") != projectId || List(body, "modelRevisions").Count == 0) throw new Refusal(400, "Registre des indices non reconnu pour cette affaire.");
                foreach (var revision in List(body, "modelRevisions").Cast<J>())
                {
                    var source = Obj(sources, projectId + "/" + S(revision, "id"), false);
                    if (source != null && string.IsNullOrWhiteSpace(S(revision, "sourceFileId"))) foreach (var field in new[] { "sourceFileId", "conversionJobId" }) revision[field] = source[field];
                    revisions.RemoveAll(item => S((J)item, "id") == S(revision, "id"));
                    revisions.Add(revision);
                }
                var observations = List(review, "observations");
                foreach (var observation in List(body, "observations").Cast<J>()) { observations.RemoveAll(item => S((J)item, "id") == S(observation, "id")); observations.Add(observation); }
                Touch(review, member, Num(body, "revision"));
                Obj(_state, "reviews")[projectId] = review;
                var published = new HashSet<string>(List(body, "modelRevisions").Cast<J>().Select(item => S(item, "id")));
                Reply(context, 200, new J { ["ok"] = true, ["result"] = "merged", ["revision"] = review["revision"], ["updatedAt"] = review["updatedAt"], ["modelRevisionCount"] = revisions.Count, ["observationCount"] = observations.Cast<J>().Count(item => published.Contains(S(item, "modelRevisionId"))) });
                return;
            }
            if (action != "upload" && action != "derivative") throw new Refusal(404, "Adresse inconnue du portail.");
            var derivative = action == "derivative";
            var revisionId = S(body, "revisionId") ?? string.Empty;
            var sha = (S(body, "sha256") ?? string.Empty).ToLowerInvariant();
            var length = Num(body, "byteLength");
            var fileName = Path.GetFileName(S(body, derivative ? "derivativeFileName" : "sourceFileName") ?? string.Empty);
            if (revisionId.Length == 0 || fileName.Length == 0 || !Regex.IsMatch(sha, "^[0-9a-f]{64}$") || length <= 0) throw new Refusal(400, "Dépôt de maquette incomplet.");
            var sourceKey = projectId + "/" + revisionId;
            if (derivative)
            {
                var source = Obj(sources, sourceKey, false);
                if (source == null || S(source, "sourceFileId") != S(body, "sourceFileId") || S(source, "conversionJobId") != S(body, "conversionJobId"))
                    throw new Refusal(409, "La source de cet indice est inconnue du portail.");
            }
            var objectPath = projectId + "/" + revisionId + (derivative ? "/web/" : "/source/") + fileName;
            var stored = Obj(Obj(_state, "objects"), objectPath, false);
            var alreadyUploaded = stored != null && S(stored, "sha256") == sha && Num(stored, "byteLength") == length;
            if (method == "POST")
            {
                var token = Hex(Guid.NewGuid().ToByteArray());
                if (!alreadyUploaded) Obj(_state, "intents")[objectPath] = new J { ["token"] = token, ["sha256"] = sha, ["byteLength"] = length, ["expiresAt"] = DateTime.UtcNow.AddHours(6).ToString("o") };
                Reply(context, 200, new J
                {
                    ["ok"] = true, ["intent"] = new J
                    {
                        ["alreadyUploaded"] = alreadyUploaded, ["bucket"] = derivative ? "model-web" : "model-sources", ["objectPath"] = objectPath, ["storageBackend"] = "tus",
                        ["uploadMode"] = "tus", ["signedUploadUrl"] = null, ["uploadEndpoint"] = context.Request.Url.GetLeftPart(UriPartial.Authority) + Tus, ["uploadToken"] = alreadyUploaded ? null : token,
                        ["multipartUploadId"] = null, ["multipartParts"] = new object[0], ["chunkSize"] = 6291456, ["expiresAt"] = DateTime.UtcNow.AddHours(6).ToString("o")
                    }
                });
                return;
            }
            if (method != "PUT") throw new Refusal(405, "Méthode non prise en charge.");
            if (!alreadyUploaded)
            {
                var uploads = Obj(_state, "uploads");
                var upload = uploads.Where(item => S((J)item.Value, "objectPath") == objectPath).Select(item => item.Key).LastOrDefault();
                var bytes = upload == null ? null : ReadBlob("tus/" + upload);
                if (bytes == null || bytes.LongLength != length || Sha256(bytes) != sha)
                    throw new Refusal(422, "Le fichier reçu ne correspond pas à l'empreinte ou à la taille déclarées. Relancez la publication.");
                WriteBlob("object/" + objectPath, bytes);
                DeleteBlob("tus/" + upload);
                uploads.Remove(upload);
                Obj(_state, "intents").Remove(objectPath);
                Obj(_state, "objects")[objectPath] = stored = new J { ["sha256"] = sha, ["byteLength"] = length, ["uploadedAt"] = Now() };
            }
            if (!derivative)
            {
                var source = Obj(sources, sourceKey, false);
                if (source == null || S(source, "sha256") != sha)
                    sources[sourceKey] = source = new J { ["revisionId"] = revisionId, ["sha256"] = sha, ["sourceFileId"] = "source-" + sha.Substring(0, 24), ["conversionJobId"] = "job-" + Hex(Guid.NewGuid().ToByteArray()), ["objectPath"] = objectPath, ["uploadedAt"] = S(stored, "uploadedAt"), ["publishedModels"] = new List<object>() };
                Reply(context, 200, new J { ["ok"] = true, ["source"] = new J { ["sourceFileId"] = source["sourceFileId"], ["objectPath"] = objectPath, ["uploadedAt"] = source["uploadedAt"], ["conversionJobId"] = source["conversionJobId"], ["conversionStatus"] = "queued" } });
                return;
            }
            var status = "uploaded";
            if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                // A manifest activates the web model: every fragment it names must already be in
                // storage, and they become the published models of the revision.
                var manifest = Json.DeserializeObject(Encoding.UTF8.GetString(ReadBlob("object/" + objectPath))) as J;
                var fragments = List(manifest, "fragments").Cast<J>().ToList();
                foreach (var fragment in fragments)
                    if (Obj(Obj(_state, "objects"), S(fragment, "objectPath") ?? string.Empty, false) == null) throw new Refusal(422, "Le manifeste cite un fragment absent du stockage : " + S(fragment, "label"));
                if (fragments.Count > 0) Obj(sources, sourceKey)["publishedModels"] = fragments.Select(fragment => (object)new J { ["modelKey"] = S(fragment, "modelKey"), ["label"] = S(fragment, "label"), ["byteLength"] = Num(fragment, "byteLength"), ["publishedAt"] = S(fragment, "publishedAt") }).ToList();
                status = "ready";
            }
            Reply(context, 200, new J { ["ok"] = true, ["derivative"] = new J { ["objectPath"] = objectPath, ["uploadedAt"] = S(stored, "uploadedAt"), ["conversionStatus"] = status } });
        }

        void ServeTus(HttpListenerContext context, string uploadId)
        {
            var request = context.Request;
            var response = context.Response;
            response.Headers["Tus-Resumable"] = "1.0.0";
            // Under TUS 1.0.0, a server that refuses the client's version answers 412 with a
            // Tus-Version header, and OPTIONS may be sent without Tus-Resumable. Here the 412
            // carries no Tus-Version. OPTIONS gets 412 when Tus-Resumable is missing, and
            // otherwise 404 or 405, because only POST, PATCH and HEAD are served.
            if (request.Headers["Tus-Resumable"] != "1.0.0") throw new Refusal(412, "Version TUS non prise en charge.");
            var uploads = Obj(_state, "uploads");
            if (request.HttpMethod == "POST" && uploadId.Length == 0)
            {
                var metadata = (request.Headers["Upload-Metadata"] ?? string.Empty).Split(',').Select(pair => pair.Trim().Split(' '))
                    .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => Encoding.UTF8.GetString(Convert.FromBase64String(pair[1])));
                string objectPath; long length;
                metadata.TryGetValue("objectName", out objectPath);
                var intent = Obj(Obj(_state, "intents"), objectPath ?? string.Empty, false);
                if (intent == null || S(intent, "token") != request.Headers["x-signature"] || Date(S(intent, "expiresAt")) < DateTime.UtcNow) throw new Refusal(403, "Signature de dépôt invalide ou expirée.");
                if (!long.TryParse(request.Headers["Upload-Length"], NumberStyles.None, CultureInfo.InvariantCulture, out length) || length != Num(intent, "byteLength")) throw new Refusal(413, "Taille de dépôt différente de celle annoncée.");
                var id = Hex(Guid.NewGuid().ToByteArray());
                uploads[id] = new J { ["objectPath"] = objectPath, ["length"] = length, ["offset"] = 0L };
                WriteBlob("tus/" + id, new byte[0]);
                response.Headers["Location"] = Tus + "/" + id;
                Reply(context, 201, null);
                return;
            }
            var upload = Obj(uploads, uploadId, false) ?? throw new Refusal(404, "Transfert inconnu.");
            if (request.HttpMethod == "PATCH")
            {
                if (!string.Equals(request.ContentType, "application/offset+octet-stream", StringComparison.OrdinalIgnoreCase)) throw new Refusal(415, "Type de contenu TUS attendu.");
                if (request.Headers["Upload-Offset"] != Num(upload, "offset").ToString(CultureInfo.InvariantCulture)) throw new Refusal(409, "Décalage de transfert incohérent.");
                var chunk = ReadBytes(context);
                var bytes = ReadBlob("tus/" + uploadId);
                if (bytes.LongLength + chunk.LongLength > Num(upload, "length")) throw new Refusal(413, "Le transfert dépasse la taille annoncée.");
                WriteBlob("tus/" + uploadId, bytes.Concat(chunk).ToArray());
                upload["offset"] = bytes.LongLength + chunk.LongLength;
            }
            else if (request.HttpMethod != "HEAD") throw new Refusal(405, "Méthode non prise en charge.");
            response.Headers["Upload-Offset"] = Num(upload, "offset").ToString(CultureInfo.InvariantCulture);
            response.Headers["Upload-Length"] = Num(upload, "length").ToString(CultureInfo.InvariantCulture);
            response.Headers["Cache-Control"] = "no-store";
            Reply(context, request.HttpMethod == "PATCH" ? 204 : 200, null);
        }

        // ---- floor plans ----

        void ServePlans(HttpListenerContext context, Member member)
        {
            var request = context.Request;
            var plans = Obj(_state, "plans");
            var projectId = S(member.Project, "id");
            if (!plans.ContainsKey(projectId))
                plans[projectId] = List(member.Project, "plans").Cast<J>().Select(seed => (object)new J(seed) { ["calibrationRevision"] = 0, ["anchors"] = new List<object>(), ["levelElevation"] = null }).ToList();
            var list = List(plans, projectId);
            var id = request.QueryString["id"];
            var action = request.QueryString["action"];
            if (request.HttpMethod == "GET" && id == null) { Reply(context, 200, new J { ["ok"] = true, ["plans"] = list }); return; }
            if (request.HttpMethod == "GET")
            {
                var plan = list.Cast<J>().FirstOrDefault(item => S(item, "id") == id) ?? throw new Refusal(404, "Plan introuvable.");
                if (request.QueryString["asset"] == "preview")
                {
                    var preview = S(plan, "previewBlob") != null ? ReadBlob(S(plan, "previewBlob")) : File.ReadAllBytes(Path.Combine(_root, Path.GetFileName(S(plan, "preview"))));
                    Reply(context, 200, preview, "image/png");
                    return;
                }
                throw new Refusal(501, "Le portail de substitution ne délivre pas d'URL signée HTTPS pour le PDF du plan.");
            }
            Require(member.Can("canEditTopics") && !member.Contributor, "Votre profil ne peut pas modifier les plans de cette affaire.");
            if (request.HttpMethod == "PATCH")
            {
                var body = Body(context);
                var plan = list.Cast<J>().FirstOrDefault(item => S(item, "id") == S(body, "id")) ?? throw new Refusal(404, "Plan introuvable.");
                if (Num(body, "revision") != Num(plan, "calibrationRevision")) throw new Refusal(409, "Le calage de ce plan a été modifié entre-temps. Actualisez la liste des plans.");
                var anchors = List(body, "anchors").Cast<J>().Select(anchor => (object)new J { ["x"] = Dbl(anchor, "x"), ["y"] = Dbl(anchor, "y"), ["u"] = Dbl(anchor, "u"), ["v"] = Dbl(anchor, "v") }).ToList();
                if (anchors.Count < 3) throw new Refusal(400, "Trois points de calage sont requis.");
                plan["anchors"] = anchors;
                plan["levelElevation"] = body.ContainsKey("levelElevation") && body["levelElevation"] != null ? (object)Dbl(body, "levelElevation") : null;
                plan["calibrationRevision"] = Num(plan, "calibrationRevision") + 1;
                Reply(context, 200, new J { ["ok"] = true, ["plan"] = plan });
                return;
            }
            if (request.HttpMethod == "POST" && action == "prepare")
            {
                var body = Body(context);
                var sha = (S(body, "sha256") ?? string.Empty).ToLowerInvariant();
                var pdf = Path.Combine(PlanPdfFolder, sha + ".pdf");
                if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$") || !File.Exists(pdf) || new FileInfo(pdf).Length != Num(body, "byteLength"))
                    throw new Refusal(501, "Le portail de substitution n'offre pas de stockage HTTPS signé pour recevoir ce PDF.");
                Reply(context, 200, new J { ["ok"] = true, ["upload"] = new J { ["alreadyUploaded"] = true, ["pdfPath"] = projectId + "/plans/" + sha + ".pdf", ["signedUploadUrl"] = null } });
                return;
            }
            if (request.HttpMethod == "POST" && action == "complete")
            {
                var parts = Multipart(context);
                Func<string, string> field = name => parts.ContainsKey(name) ? Encoding.UTF8.GetString(parts[name]) : string.Empty;
                var sha = field("sha256").ToLowerInvariant();
                var pdf = Path.Combine(PlanPdfFolder, sha + ".pdf");
                if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$") || field("pdfPath") != projectId + "/plans/" + sha + ".pdf" || !File.Exists(pdf) || Sha256(File.ReadAllBytes(pdf)) != sha || new FileInfo(pdf).Length.ToString(CultureInfo.InvariantCulture) != field("byteLength"))
                    throw new Refusal(422, "Le PDF annoncé n'est pas dans le stockage.");
                byte[] preview;
                if (!parts.TryGetValue("preview", out preview) || preview.Length < 8 || preview[0] != 0x89 || preview[1] != 0x50) throw new Refusal(400, "L'aperçu PNG du plan est requis.");
                var page = int.Parse(field("page"), CultureInfo.InvariantCulture);
                var planId = "plan-" + sha.Substring(0, 16) + "-p" + page;
                WriteBlob(projectId + "/plan-preview/" + planId, preview);
                // One plan per level: a new PDF or index replaces the level's plan, whose PDF stays in storage.
                list.RemoveAll(item => S((J)item, "id") == planId || LevelKey(S((J)item, "level")) == LevelKey(field("level")));
                var plan = new J { ["id"] = planId, ["level"] = field("level"), ["reference"] = field("reference"), ["index"] = field("index"), ["page"] = page, ["calibrationRevision"] = 0, ["anchors"] = new List<object>(), ["levelElevation"] = null, ["pdfPath"] = field("pdfPath"), ["previewBlob"] = projectId + "/plan-preview/" + planId };
                list.Add(plan);
                Reply(context, 200, new J { ["ok"] = true, ["plan"] = plan });
                return;
            }
            throw new Refusal(405, "Méthode non prise en charge.");
        }

        static string LevelKey(string level) { return Regex.Replace(Regex.Replace((level ?? string.Empty).Trim(), "^niveau\\s+", string.Empty, RegexOptions.IgnoreCase), "\\s+", string.Empty).ToUpperInvariant(); }

        static Dictionary<string, byte[]> Multipart(HttpListenerContext context)
        {
            var match = Regex.Match(context.Request.ContentType ?? string.Empty, "boundary=(.+)$");
            if (!match.Success) throw new Refusal(400, "Formulaire multipart attendu.");
            var body = ReadBytes(context);
            var text = Encoding.GetEncoding(28591).GetString(body);
            var result = new Dictionary<string, byte[]>();
            foreach (var part in text.Split(new[] { "--" + match.Groups[1].Value.Trim('"') }, StringSplitOptions.None))
            {
                var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var name = Regex.Match(part, "name=\"([^\"]+)\"");
                if (split < 0 || !name.Success) continue;
                var content = part.Substring(split + 4);
                if (content.EndsWith("\r\n", StringComparison.Ordinal)) content = content.Substring(0, content.Length - 2);
                result[name.Groups[1].Value] = Encoding.GetEncoding(28591).GetBytes(content);
            }
            return result;
        }

        // ---- plug-in updates ----

        void ServeUpdates(HttpListenerContext context, string name)
        {
            var packages = (Directory.Exists(UpdatesFolder) ? Directory.GetFiles(UpdatesFolder) : new string[0])
                .Select(path => new { Path = path, Match = Regex.Match(Path.GetFileName(path), @"(\d+\.\d+(\.\d+){0,2})\.(zip|exe)$", RegexOptions.IgnoreCase) })
                .Where(item => item.Match.Success).Select(item => new { item.Path, Version = Version.Parse(item.Match.Groups[1].Value), Installer = item.Match.Groups[3].Value.ToLowerInvariant() == "exe" }).ToList();
            if (name == "manifest.json")
            {
                var zip = packages.Where(item => !item.Installer).OrderByDescending(item => item.Version).FirstOrDefault() ?? throw new Refusal(404, "Aucune mise à jour publiée.");
                var installer = packages.FirstOrDefault(item => item.Installer && item.Version == zip.Version);
                var settings = Obj(_seed, "updates", false) ?? new J();
                Reply(context, 200, new J
                {
                    ["schema"] = "lanrilor-plugin-update/1", ["latestVersion"] = zip.Version.ToString(), ["minimumSupportedVersion"] = S(settings, "minimumSupportedVersion") ?? "0.0",
                    ["downloadUrl"] = "/plugin-updates/files/" + Uri.EscapeDataString(Path.GetFileName(zip.Path)), ["sha256"] = Sha256(File.ReadAllBytes(zip.Path)),
                    ["installerUrl"] = installer == null ? null : "/plugin-updates/files/" + Uri.EscapeDataString(Path.GetFileName(installer.Path)),
                    ["installerSha256"] = installer == null ? null : Sha256(File.ReadAllBytes(installer.Path)),
                    ["releaseNotes"] = List(settings, "releaseNotes"), ["publishedAt"] = File.GetLastWriteTimeUtc(zip.Path).ToString("o")
                });
                return;
            }
            var file = name.StartsWith("files/", StringComparison.Ordinal) ? packages.FirstOrDefault(item => Path.GetFileName(item.Path) == name.Substring(6)) : null;
            if (file == null) throw new Refusal(404, "Paquet introuvable.");
            Reply(context, 200, File.ReadAllBytes(file.Path), file.Installer ? "application/octet-stream" : "application/zip");
        }

        // ---- METRONOME reference data ----

        IEnumerable<Dictionary<string, string>> Csv(string fileName, J project)
        {
            var path = Path.Combine(_root, "metronome", fileName);
            if (!File.Exists(path)) yield break;
            using (var parser = new TextFieldParser(path, Encoding.UTF8) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true })
            {
                parser.SetDelimiters(",");
                var headers = parser.EndOfData ? new string[0] : parser.ReadFields().Select(header => header.Trim().TrimStart('\uFEFF')).ToArray();
                while (!parser.EndOfData)
                {
                    var fields = parser.ReadFields();
                    var row = headers.Select((header, index) => new { header, value = index < fields.Length ? fields[index].Trim() : string.Empty }).ToDictionary(cell => cell.header, cell => cell.value, StringComparer.OrdinalIgnoreCase);
                    string id;
                    if (row.TryGetValue("Project/ID", out id) && string.Equals(id, S(project, "metronomeId"), StringComparison.OrdinalIgnoreCase)) yield return row;
                }
            }
        }

        string[] Areas(J project)
        {
            return Csv("Areas.csv", project).Select(row => new { Name = row["Name"], Order = int.TryParse(row["Order/Current Area number"], out var order) ? order : int.MaxValue })
                .Where(area => area.Name.Length > 0).OrderBy(area => area.Order).ThenBy(area => area.Name).Select(area => area.Name).Distinct().ToArray();
        }

        J[] Companies(J project)
        {
            return Csv("Packages.csv", project).Where(row => row["Company/Name"].Length > 0).GroupBy(row => row["Company/ID"].Length > 0 ? row["Company/ID"] : row["Company/Name"])
                .Select(group => new J { ["id"] = group.Key, ["name"] = group.First()["Company/Name"], ["lots"] = group.Select(row => row["Name/Text"]).Where(lot => lot.Length > 0).Distinct().OrderBy(lot => lot).ToArray() })
                .OrderBy(company => S(company, "name")).ToArray();
        }

        // ---- storage ----

        byte[] ReadBlob(string key)
        {
            if (_data == null) { byte[] bytes; return _memoryBlobs.TryGetValue(key, out bytes) ? bytes : null; }
            var path = Path.Combine(_data, "blobs", Sha256(Encoding.UTF8.GetBytes(key)));
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        void WriteBlob(string key, byte[] bytes)
        {
            if (_data == null) { _memoryBlobs[key] = bytes; return; }
            Directory.CreateDirectory(Path.Combine(_data, "blobs"));
            File.WriteAllBytes(Path.Combine(_data, "blobs", Sha256(Encoding.UTF8.GetBytes(key))), bytes);
        }

        void DeleteBlob(string key)
        {
            if (_data == null) _memoryBlobs.Remove(key);
            else File.Delete(Path.Combine(_data, "blobs", Sha256(Encoding.UTF8.GetBytes(key))));
        }

        void Save()
        {
            if (_data == null) return;
            Directory.CreateDirectory(_data);
            File.WriteAllText(Path.Combine(_data, "state.json"), Json.Serialize(_state), new UTF8Encoding(false));
        }

        J Account(string userId)
        {
            return List(_seed, "accounts").Cast<J>().FirstOrDefault(item => S(item, "id") == userId) ?? throw new Refusal(401, "Compte inconnu — reconnectez-vous.");
        }

        J Project(string projectId)
        {
            return List(_seed, "projects").Cast<J>().FirstOrDefault(item => S(item, "id") == projectId) ?? throw new Refusal(500, "Affaire " + projectId + " absente de seed.json.");
        }

        // ---- HTTP and JSON helpers ----

        static string BearerToken(HttpListenerContext context)
        {
            var header = context.Request.Headers["Authorization"] ?? string.Empty;
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }

        static byte[] ReadBytes(HttpListenerContext context)
        {
            using (var memory = new MemoryStream()) { context.Request.InputStream.CopyTo(memory); return memory.ToArray(); }
        }

        static J Body(HttpListenerContext context)
        {
            var text = Encoding.UTF8.GetString(ReadBytes(context));
            try { return string.IsNullOrWhiteSpace(text) ? new J() : Json.DeserializeObject(text) as J ?? throw new Refusal(400, "Objet JSON attendu."); }
            catch (ArgumentException) { throw new Refusal(400, "JSON invalide."); }
            catch (InvalidOperationException) { throw new Refusal(400, "JSON invalide."); }
        }

        static void Reply(HttpListenerContext context, int status, object value)
        {
            Reply(context, status, value == null ? new byte[0] : Encoding.UTF8.GetBytes(Json.Serialize(value)), value == null ? null : "application/json; charset=utf-8");
        }

        static void Reply(HttpListenerContext context, int status, byte[] bytes, string contentType)
        {
            var response = context.Response;
            response.StatusCode = status;
            if (contentType != null) response.ContentType = contentType;
            response.ContentLength64 = bytes.LongLength;
            if (bytes.Length > 0 && context.Request.HttpMethod != "HEAD") response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static string S(J source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        static long Num(J source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) && value != null && !(value is string && ((string)value).Length == 0) ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : 0L;
        }

        static double Dbl(J source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) && value != null ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0d;
        }

        /// <summary>Nested object under key, created when asked; JSON read from disk is normalised on the way.</summary>
        static J Obj(J parent, string key, bool create = true)
        {
            object value;
            if (parent != null && parent.TryGetValue(key, out value) && value is J) return (J)value;
            if (!create || parent == null) return null;
            var created = new J();
            parent[key] = created;
            return created;
        }

        /// <summary>Array under key as a mutable list (stored back in place), empty when absent.</summary>
        static List<object> List(J parent, string key)
        {
            object value;
            if (parent == null || !parent.TryGetValue(key, out value) || value == null || value is string) return parent == null ? new List<object>() : (List<object>)(parent[key] = new List<object>());
            if (value is List<object>) return (List<object>)value;
            var list = ((IEnumerable)value).Cast<object>().ToList();
            parent[key] = list;
            return list;
        }

        static DateTime Date(string value)
        {
            DateTime parsed;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed) ? parsed : DateTime.MinValue;
        }

        static string Now() { return DateTime.UtcNow.ToString("o"); }

        static string Sha256(byte[] bytes) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }

        static string Hex(byte[] bytes) { return string.Concat(bytes.Select(value => value.ToString("x2"))); }
    }

    public static class Program
    {
        /// <summary>PortalStandIn.exe &lt;port&gt; [data folder]: serves until Ctrl+C.</summary>
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("Usage : PortalStandIn.exe <port> [dossier de données]"); return 2; }
            using (var server = new PortalStandInServer(null, args.Length > 1 ? args[1] : null))
            using (var stop = new ManualResetEvent(false))
            {
                server.Start(port);
                Console.WriteLine("Portail de substitution LANRILOR à l'écoute sur " + server.BaseUrl + " (LANRILOR_PORTAL_URL=" + server.BaseUrl + "). Ctrl+C pour arrêter.");
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
