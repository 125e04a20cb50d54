/*
 * Fetches a project's floor plans from the portal for a report. EnrichAsync first resets the plan
 * list and adds a warning about shared Revit points. It then downloads the plan list and a PNG
 * preview for each plan whose level matches a topic, within one 15-second budget. GetAsync makes
 * each bearer-authenticated GET, rejects any status other than 200 and caps the body size.
 * Failures, apart from cancellation by the caller, only add a warning text, so the report can
 * still be built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    internal sealed class LanrilorReportPlanClient
    {
        private readonly string _url;
        /// <summary>
        /// The base URL is built once. With portal "p/" and project "A B", it becomes
        /// "p/api/plugin/v1/projects/A%20B/floor-plans"; the query text is appended per request.
        /// </summary>
        public LanrilorReportPlanClient(string portal,string project){_url=portal.TrimEnd('/')+"/api/plugin/v1/projects/"+Uri.EscapeDataString(project)+"/floor-plans";}

        public async Task EnrichAsync(LanrilorReportOptions options, PortalIdentity identity, IList<BcfTopic> topics, CancellationToken token)
        {
            // Reset first, so Plans is an empty list rather than stale data even when every fetch
            // fails.
            options.Plans = new List<LanrilorReportPlan>();
            if (topics.Any(t => t.PlanLocation != null && t.PlanLocation.Frame == "revit-shared-metres"))
                options.PlanWarning = "Les points Revit partagés ne sont pas projetés sur un calage Navisworks sans correspondance de coordonnées validée.";
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The list request and every preview download share these 15 seconds.
                budget.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    var json=System.Text.Encoding.UTF8.GetString(await GetAsync(identity,string.Empty,budget.Token));
                    var serializer=new JavaScriptSerializer{MaxJsonLength=4*1048576};
                    var plans = serializer.Deserialize<Envelope>(json)?.plans;
                    // Keeps a plan only when its LevelKey matches the LevelKey of some topic's
                    // level, stops after 12 plans, and skips null entries.
                    foreach (var plan in (plans ?? new Plan[0]).Where(p=>p!=null && topics.Any(t=>LanrilorReportPlans.LevelKey(LanrilorReportPlans.TopicLevel(t))==LanrilorReportPlans.LevelKey(p.level))).Take(12))
                    {
                        var output=new LanrilorReportPlan{Level=plan.level,Reference=plan.reference,Index=plan.index,Page=plan.page,Anchors=plan.anchors?.Select(a=>new LanrilorReportPlanAnchor{X=a.x,Y=a.y,U=a.u,V=a.v}).ToArray()};
                        // Previews are fetched one after another; the plan id is escaped into the
                        // query.
                        output.PreviewPng=await GetAsync(identity,"?id="+Uri.EscapeDataString(plan.id)+"&asset=preview",budget.Token);
                        options.Plans.Add(output);
                    }
                    if(options.Plans.Count>0)options.PlanWarning+=" Plans joints depuis leurs aperçus ; aucun positionnement non vérifié n'est inventé.";
                }
                catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
                catch{options.PlanWarning+=" Plans non récupérés ou délai dépassé : le dossier reste généré avec ses vues BCF.";}
            }
        }

        private async Task<byte[]> GetAsync(PortalIdentity identity,string query,CancellationToken token)
        {
            if(identity==null||string.IsNullOrWhiteSpace(identity.Token))throw new InvalidOperationException("Compte LANRILOR requis.");
            // Redirects are off, so a 3xx response fails the 200 check. The infinite client
            // timeout leaves time limits to the token.
            using(var handler=new HttpClientHandler{AllowAutoRedirect=false})using(var client=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan})
            using(var request=new HttpRequestMessage(HttpMethod.Get,_url+query))using(var output=new MemoryStream())
            {
                request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",identity.Token);
                using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token))
                using(var input=await response.Content.ReadAsStreamAsync())
                {
                    // The status is checked once the headers arrive, before any body is read.
                    if(response.StatusCode!=HttpStatusCode.OK)throw new IOException("Plan non confirmé.");
                    var buffer=new byte[64*1024]; int count;
                    // Each response, whether the JSON list or a preview, is cut off at 20 MiB. The
                    // check runs before each chunk is written.
                    while((count=await input.ReadAsync(buffer,0,buffer.Length,token))>0){if(output.Length+count>20*1048576)throw new IOException("Aperçu trop volumineux.");output.Write(buffer,0,count);}
                }
                return output.ToArray();
            }
        }
        /// <summary>
        /// The lowercase property names mirror the JSON keys that JavaScriptSerializer maps.
        /// </summary>
        private sealed class Envelope{public Plan[] plans{get;set;}}
        private sealed class Plan{public string id{get;set;}public string level{get;set;}public string reference{get;set;}public string index{get;set;}public int page{get;set;}public Anchor[] anchors{get;set;}}
        private sealed class Anchor{public double x{get;set;}public double y{get;set;}public double u{get;set;}public double v{get;set;}}
    }
}
