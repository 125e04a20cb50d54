/*
 * Checks that the caller may publish, asks the portal for an upload intent, sends the file through
 * the storage channel the intent names, then confirms with a second portal call. UploadAsync and
 * UploadDerivativeAsync both follow this POST, transfer, PUT order. Both keep one request object
 * alive across the three steps, and the transfer step fills in the storage backend, multipart id
 * and part ETags before the confirming PUT sends it. A file is sent as sized multipart parts, as
 * one streamed PUT to a signed URL, or as resumable PATCH chunks whose offset the server reports.
 * PublishIfcFragmentsAsync uploads several files this way, then writes and uploads a manifest
 * describing them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Linq;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// An instance holds only the portal base URL; every storage transfer helper is static and
    /// depends only on its arguments and the intent the portal returned.
    /// </summary>
    public sealed class PortalModelSourceUploadService
    {
        /// <summary>
        /// Sent in the Tus-Resumable header on the creation, PATCH and HEAD requests of the
        /// resumable channel.
        /// </summary>
        private const string TusVersion = "1.0.0";
        /// <summary>
        /// 6,291,456 bytes (6 MiB). This is the buffer size for resumable PATCH chunks and for
        /// reads during the signed PUT. It is also the multipart part size when the intent gives
        /// none.
        /// </summary>
        private const int RequiredChunkSize = 6291456;
        /// <summary>
        /// One shared serializer for every request and response body. A payload longer than the
        /// length limit makes Serialize or Deserialize throw instead of being cut short.
        /// </summary>
        private static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=2097152};
        /// <summary>
        /// Stored without trailing slashes, so appending "/api/..." gives exactly one slash.
        /// </summary>
        private readonly string _portalUrl;
        /// <summary>
        /// Result of GetIfcTargetAsync: the revision to publish into, plus the models already
        /// published for it, which is an empty array when the portal lists none.
        /// </summary>
        public sealed class PortalIfcPublicationTarget {public PortalModelRevision Revision{get;set;} public IfcPublishedModel[] PublishedModels{get;set;}}
        /// <summary>
        /// Lower-case property names match the JSON keys, because JavaScriptSerializer maps members
        /// by name.
        /// </summary>
        public sealed class IfcPublishedModel {public string modelKey{get;set;} public string label{get;set;} public long byteLength{get;set;} public string publishedAt{get;set;}}
        /// <summary>
        /// Wraps the portal reply shape {"target":{...}} so that a missing target can be detected
        /// as null.
        /// </summary>
        public sealed class IfcTargetEnvelope {public IfcTarget target{get;set;}}
        public sealed class IfcTarget {public string revisionId{get;set;} public string sourceFileId{get;set;} public string conversionJobId{get;set;} public IfcPublishedModel[] publishedModels{get;set;}}
        /// <summary>
        /// Sends a GET with only the bearer header to the derivative endpoint. It maps the target
        /// onto a PortalModelRevision carrying exactly the id, sourceFileId and conversionJobId
        /// that UploadDerivativeAsync requires, so the result can be passed straight in as the
        /// publication target.
        /// </summary>
        public async Task<PortalIfcPublicationTarget> GetIfcTargetAsync(PortalIdentity identity,PortalProjectAccess access)
        {
            EnsureAccess(identity,access);
            var request=(HttpWebRequest)WebRequest.Create(_portalUrl+"/api/plugin/v1/projects/"+Uri.EscapeDataString(access.Id)+"/model-revisions/derivative");
            request.Headers[HttpRequestHeader.Authorization]="Bearer "+identity.Token; request.Timeout=30000;
            using(var response=await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false)) using(var reader=new StreamReader(response.GetResponseStream()))
            {
                var envelope=Json.Deserialize<IfcTargetEnvelope>(await reader.ReadToEndAsync().ConfigureAwait(false));
                // An empty body or a reply without a target means there is nothing to replace, so
                // the method stops here instead of returning a half-filled revision.
                if(envelope==null||envelope.target==null)throw new InvalidOperationException("Aucune maquette publiée à remplacer pour cette affaire.");
                return new PortalIfcPublicationTarget{Revision=new PortalModelRevision{id=envelope.target.revisionId,sourceFileId=envelope.target.sourceFileId,conversionJobId=envelope.target.conversionJobId},PublishedModels=envelope.target.publishedModels??new IfcPublishedModel[0]};
            }
        }
        /// <summary>
        /// files and labels are parallel lists: labels[i] names files[i]. Each file is hashed and
        /// uploaded as a derivative in list order. Once all uploads succeed, a manifest describing
        /// them is written and uploaded last, so the manifest only ever lists fragments that the
        /// portal already confirmed. Any failure stops the loop, and no manifest is uploaded.
        /// </summary>
        public async Task PublishIfcFragmentsAsync(PortalIdentity identity,PortalProjectAccess access,PortalModelRevision target,IList<string> files,IList<string> labels,Action<string> progress)
        {
            // Rejects an empty selection or mismatched list lengths before anything is sent.
            if(files.Count==0||files.Count!=labels.Count)throw new InvalidOperationException("Sélection IFC invalide.");
            var fragments=new List<object>();
            for(var index=0;index<files.Count;index++)
            {
                if(progress!=null)progress("Envoi de "+labels[index]);
                // The SHA-256 hash is written as lowercase hex without dashes, which gives 64
                // characters and passes the length check in UploadDerivativeAsync.
                string hash;using(var sha=SHA256.Create())using(var stream=File.OpenRead(files[index]))hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
                // Byte-level progress is not forwarded; the caller only sees the per-file text
                // messages.
                var envelope=await UploadDerivativeAsync(identity,access,target,files[index],hash,null);
                // objectPath comes from the portal's completion reply, so the manifest records
                // where storage placed each fragment. index keeps the upload order.
                fragments.Add(new{index=index,modelKey=ModelKeyFromLabel(labels[index]),label=labels[index],objectPath=envelope.objectPath,byteLength=new FileInfo(files[index]).Length,sha256=hash,publishedAt=DateTime.UtcNow.ToString("o")});
            }
            // The manifest goes in the first file's folder under a fixed name, so publishing again
            // from the same folder overwrites the previous manifest.
            var folder=Path.GetDirectoryName(files[0]);string manifest=Path.Combine(folder,"viewer.manifest.json");
            File.WriteAllText(manifest,Json.Serialize(new{schema="lanrilor-model-fragments/2",generatedAt=DateTime.UtcNow.ToString("o"),source="LANRILOR IFC",fragments=fragments}));
            // The manifest is hashed after it is written, so the hash covers the exact bytes that
            // are uploaded.
            string manifestHash;using(var sha=SHA256.Create())using(var stream=File.OpenRead(manifest))manifestHash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
            if(progress!=null)progress("Activation de la maquette sur le site");await UploadDerivativeAsync(identity,access,target,manifest,manifestHash,null);
        }
        /// <summary>
        /// Builds a lowercase slug from a label. Example: "Bâtiment A_Niveau 2.ifc.frag" loses
        /// ".frag" and then ".ifc", giving "bâtiment a_niveau 2". Each run of non-alphanumeric
        /// characters becomes one dash, giving "bâtiment-a-niveau-2".
        /// </summary>
        private static string ModelKeyFromLabel(string value)
        {
            var name=Path.GetFileName(value??string.Empty).ToLowerInvariant();
            // Repeats until no listed extension remains at the end, so stacked extensions such as
            // ".ifc.glb" are all removed.
            var stripped=true;while(stripped){stripped=false;foreach(var extension in new[]{".nwc",".nwd",".ifc",".frag",".glb"})if(name.EndsWith(extension,StringComparison.OrdinalIgnoreCase)){name=name.Substring(0,name.Length-extension.Length);stripped=true;break;}}
            // Separators before the first kept character are dropped, and so are trailing ones,
            // because a dash is only added ahead of a new character. A label with no letters or
            // digits yields "maquette".
            var builder=new StringBuilder();var previousSeparator=false;foreach(var character in name)if(char.IsLetterOrDigit(character)){if(previousSeparator&&builder.Length>0)builder.Append('-');builder.Append(character);previousSeparator=false;}else previousSeparator=true; return builder.Length==0?"maquette":builder.ToString();
        }

        /// <summary>
        /// A null URL is treated as empty.
        /// </summary>
        public PortalModelSourceUploadService(string portalUrl)
        {
            _portalUrl=(portalUrl??string.Empty).TrimEnd('/');
        }

        /// <summary>
        /// Requires a revision that already carries its id and SHA-256; this method does not
        /// compute the hash itself. The same source object goes to the intent POST and to the
        /// completion PUT. UploadPreparedFileAsync adds the storage details in between, so the
        /// three awaits must stay in this order.
        /// </summary>
        public async Task<PortalModelSourceCompletion> UploadAsync(
            PortalIdentity identity,
            PortalProjectAccess access,
            PortalModelRevision revision,
            string nwdPath,
            Action<long,long> progress=null)
        {
            // Runs before any file checks, so a user without publishing rights gets the rights
            // message even when the path is also wrong.
            EnsureAccess(identity,access);
            if(revision==null||string.IsNullOrWhiteSpace(revision.id)||string.IsNullOrWhiteSpace(revision.sha256))
                throw new InvalidOperationException("La révision NWD à déposer n'est pas valide.");
            if(string.IsNullOrWhiteSpace(nwdPath)||!File.Exists(nwdPath))
                throw new FileNotFoundException("La maquette NWD est introuvable.",nwdPath);

            var info=new FileInfo(nwdPath);
            // byteLength is taken from the file on disk when the upload starts; the portal uses it
            // to plan the transfer.
            var source=new PortalModelSourceRequest{
                revisionId=revision.id,
                sourceFileName=info.Name,
                sha256=revision.sha256,
                byteLength=info.Length
            };

            var intent=await CreateIntentAsync(identity,access,source).ConfigureAwait(false);
            await UploadPreparedFileAsync(nwdPath,source,intent,progress).ConfigureAwait(false);

            return await CompleteAsync(identity,access,source).ConfigureAwait(false);
        }

        /// <summary>
        /// Follows the same intent, transfer, confirmation sequence as UploadAsync, but against the
        /// derivative endpoint. The revision must already link a source file and a conversion job.
        /// </summary>
        public async Task<PortalModelDerivativeCompletion> UploadDerivativeAsync(
            PortalIdentity identity,
            PortalProjectAccess access,
            PortalModelRevision revision,
            string glbPath,
            string derivativeSha256,
            Action<long,long> progress=null)
        {
            EnsureAccess(identity,access);
            if(revision==null||string.IsNullOrWhiteSpace(revision.id)||
               string.IsNullOrWhiteSpace(revision.sourceFileId)||
               string.IsNullOrWhiteSpace(revision.conversionJobId))
                throw new InvalidOperationException("La source de l’indice n’est pas prête à recevoir son modèle web.");
            // Only .glb, .json and .frag files are accepted; any other extension is reported as a
            // missing file, in the same way as a missing path.
            var extension=Path.GetExtension(glbPath??string.Empty);
            if(string.IsNullOrWhiteSpace(glbPath)||!File.Exists(glbPath)||
               (!string.Equals(extension,".glb",StringComparison.OrdinalIgnoreCase)&&
                !string.Equals(extension,".json",StringComparison.OrdinalIgnoreCase)&&
                !string.Equals(extension,".frag",StringComparison.OrdinalIgnoreCase)))
                throw new FileNotFoundException("Le fichier du modèle web est introuvable.",glbPath);
            // Checks only that the hash is 64 characters long. The value is lowercased before it
            // is sent, so uppercase hex is accepted.
            if(string.IsNullOrWhiteSpace(derivativeSha256)||derivativeSha256.Length!=64)
                throw new InvalidOperationException("L’empreinte du modèle web est invalide.");

            var info=new FileInfo(glbPath);
            var derivative=new PortalModelDerivativeRequest{
                revisionId=revision.id,
                sourceFileId=revision.sourceFileId,
                conversionJobId=revision.conversionJobId,
                derivativeFileName=info.Name,
                sha256=derivativeSha256.ToLowerInvariant(),
                byteLength=info.Length
            };
            // POST asks the portal to prepare storage for this derivative. The later PUT sends the
            // same request object, now completed by the transfer, for confirmation.
            var intentEnvelope=await DerivativeJsonAsync<PortalModelSourceIntentEnvelope>(
                identity,access,"POST",derivative).ConfigureAwait(false);
            if(intentEnvelope==null||!intentEnvelope.ok||intentEnvelope.intent==null)
                throw new InvalidOperationException("Le portail n’a pas préparé le dépôt du modèle web.");
            await UploadPreparedFileAsync(glbPath,derivative,intentEnvelope.intent,progress)
                .ConfigureAwait(false);
            var completionEnvelope=await DerivativeJsonAsync<PortalModelDerivativeCompletionEnvelope>(
                identity,access,"PUT",derivative).ConfigureAwait(false);
            if(completionEnvelope==null||!completionEnvelope.ok||completionEnvelope.derivative==null)
                throw new InvalidOperationException("Le portail n’a pas confirmé le modèle web.");
            return completionEnvelope.derivative;
        }

        /// <summary>
        /// Picks the transfer channel in a fixed order of precedence: multipart when uploadMode is
        /// "r2-multipart", then a signed URL, then a resumable endpoint with a token. If the portal
        /// reports the object as already stored, nothing is sent and progress jumps straight to
        /// 100%.
        /// </summary>
        private static async Task UploadPreparedFileAsync(
            string filePath,
            PortalModelUploadRequestBase source,
            PortalModelSourceIntent intent,
            Action<long,long> progress)
        {
            var file=new FileInfo(filePath);
            // Copied even when no transfer happens, so the confirmation always tells the portal
            // which backend the intent used.
            source.storageBackend=intent.storageBackend;
            if(!intent.alreadyUploaded)
            {
                if(string.Equals(intent.uploadMode,"r2-multipart",StringComparison.OrdinalIgnoreCase))
                {
                    source.multipartUploadId=intent.multipartUploadId;
                    // The part numbers and ETags returned here travel in the confirmation PUT; the
                    // multipart upload cannot be finished without them.
                    source.completedParts=await UploadR2MultipartAsync(filePath,intent,progress)
                        .ConfigureAwait(false);
                }
                else if(!string.IsNullOrWhiteSpace(intent.signedUploadUrl))
                {
                    await UploadSignedWithRetryAsync(filePath,intent.signedUploadUrl,progress)
                        .ConfigureAwait(false);
                }
                else if(!string.IsNullOrWhiteSpace(intent.uploadEndpoint)&&
                        !string.IsNullOrWhiteSpace(intent.uploadToken))
                {
                    await UploadTusAsync(filePath,intent,progress).ConfigureAwait(false);
                }
                else throw new InvalidOperationException("Le portail n'a pas fourni de canal de dépôt.");
            }
            else if(progress!=null)progress(file.Length,file.Length);
        }

        /// <summary>
        /// Any reply without ok=true and an intent counts as a refusal, including an empty body
        /// that deserializes to null.
        /// </summary>
        private async Task<PortalModelSourceIntent> CreateIntentAsync(
            PortalIdentity identity,
            PortalProjectAccess access,
            PortalModelSourceRequest source)
        {
            var envelope=await PortalJsonAsync<PortalModelSourceIntentEnvelope>(
                identity,access,"POST",source).ConfigureAwait(false);
            if(envelope==null||!envelope.ok||envelope.intent==null)
                throw new InvalidOperationException("Le portail n'a pas préparé le dépôt NWD.");
            return envelope.intent;
        }

        /// <summary>
        /// The completion PUT repeats the source request, now including storage details. Success
        /// requires ok=true and a source record in the reply.
        /// </summary>
        private async Task<PortalModelSourceCompletion> CompleteAsync(
            PortalIdentity identity,
            PortalProjectAccess access,
            PortalModelSourceRequest source)
        {
            var envelope=await PortalJsonAsync<PortalModelSourceCompletionEnvelope>(
                identity,access,"PUT",source).ConfigureAwait(false);
            if(envelope==null||!envelope.ok||envelope.source==null)
                throw new InvalidOperationException("Le portail n'a pas confirmé la maquette NWD.");
            return envelope.source;
        }

        /// <summary>
        /// POST and PUT go to the same upload endpoint, and the HTTP method alone selects the
        /// action. GetResponseAsync raises WebException for error statuses, and PortalError turns
        /// that into the portal's own message when it sent one.
        /// </summary>
        private async Task<T> PortalJsonAsync<T>(
            PortalIdentity identity,
            PortalProjectAccess access,
            string method,
            PortalModelSourceRequest source)
        {
            var request=(HttpWebRequest)WebRequest.Create(
                _portalUrl+"/api/plugin/v1/projects/"+
                Uri.EscapeDataString(access.Id)+"/model-revisions/upload");
            request.Method=method;
            request.Accept="application/json";
            request.ContentType="application/json; charset=utf-8";
            request.Headers[HttpRequestHeader.Authorization]="Bearer "+identity.Token;
            request.Timeout=30000;
            request.ReadWriteTimeout=30000;
            var payload=Encoding.UTF8.GetBytes(Json.Serialize(source));
            // Sets the exact byte count of the UTF-8 body, not the string length, because accented
            // characters take more than one byte.
            request.ContentLength=payload.Length;
            try{
                using(var stream=await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false))
                    await stream.WriteAsync(payload,0,payload.Length).ConfigureAwait(false);
                using(var response=(HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
                using(var reader=new StreamReader(response.GetResponseStream()??Stream.Null,Encoding.UTF8))
                    return Json.Deserialize<T>(await reader.ReadToEndAsync().ConfigureAwait(false));
            }catch(WebException ex){
                throw PortalError(ex,"Le portail n'a pas pu préparer le dépôt NWD.");
            }
        }

        /// <summary>
        /// Mirrors PortalJsonAsync, but serializes the derivative request to the derivative
        /// endpoint.
        /// </summary>
        private async Task<T> DerivativeJsonAsync<T>(
            PortalIdentity identity,
            PortalProjectAccess access,
            string method,
            PortalModelDerivativeRequest derivative)
        {
            var request=(HttpWebRequest)WebRequest.Create(
                _portalUrl+"/api/plugin/v1/projects/"+Uri.EscapeDataString(access.Id)+"/model-revisions/derivative");
            request.Method=method;request.Accept="application/json";
            request.ContentType="application/json; charset=utf-8";
            request.Headers[HttpRequestHeader.Authorization]="Bearer "+identity.Token;
            request.Timeout=30000;request.ReadWriteTimeout=30000;
            var payload=Encoding.UTF8.GetBytes(Json.Serialize(derivative));
            request.ContentLength=payload.Length;
            try{
                using(var stream=await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false))
                    await stream.WriteAsync(payload,0,payload.Length).ConfigureAwait(false);
                using(var response=(HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
                using(var reader=new StreamReader(response.GetResponseStream()??Stream.Null,Encoding.UTF8))
                    return Json.Deserialize<T>(await reader.ReadToEndAsync().ConfigureAwait(false));
            }catch(WebException ex){
                throw PortalError(ex,"Le portail n'a pas pu recevoir le modèle web.");
            }
        }

        /// <summary>
        /// Opens a resumable upload and then sends the file in 6 MiB PATCH chunks. After each chunk
        /// the next offset is whatever the server reports. Example: a 10,000,000-byte file is sent
        /// as 6,291,456 bytes at offset 0, then 3,708,544 bytes at offset 6,291,456.
        /// </summary>
        private static async Task UploadTusAsync(
            string filePath,
            PortalModelSourceIntent intent,
            Action<long,long> progress)
        {
            var file=new FileInfo(filePath);
            var uploadUrl=await CreateTusUploadAsync(file,intent).ConfigureAwait(false);
            var offset=0L;
            var buffer=new byte[RequiredChunkSize];
            using(var input=new FileStream(filePath,FileMode.Open,FileAccess.Read,
                FileShare.ReadWrite,RequiredChunkSize,FileOptions.Asynchronous|FileOptions.SequentialScan))
            {
                if(progress!=null)progress(0,file.Length);
                while(offset<file.Length)
                {
                    // The stream is repositioned on every pass, because the server-reported offset
                    // may differ from the end of the last read. The chunk is then reread from
                    // where the server actually stands.
                    input.Position=offset;
                    var count=(int)Math.Min(buffer.Length,
                        file.Length-offset);
                    var read=await ReadChunkAsync(input,buffer,count).ConfigureAwait(false);
                    // A zero-byte read before the known length is reached means the file shrank
                    // after its size was measured.
                    if(read<=0)throw new EndOfStreamException("La lecture de la maquette NWD s'est interrompue.");
                    offset=await PatchTusChunkWithRetryAsync(uploadUrl,buffer,read,offset)
                        .ConfigureAwait(false);
                    if(progress!=null)progress(offset,file.Length);
                }
            }
        }

        /// <summary>
        /// Makes up to three attempts: immediately, after 3 s, then after 10 s. Each attempt
        /// streams the whole file from byte zero. The final error wraps the last failure.
        /// </summary>
        private static async Task UploadSignedWithRetryAsync(
            string filePath,
            string signedUploadUrl,
            Action<long,long> progress)
        {
            Exception last=null;
            var delays=new[]{0,3000,10000};
            foreach(var delay in delays)
            {
                if(delay>0)await Task.Delay(delay).ConfigureAwait(false);
                try{await UploadSignedAsync(filePath,signedUploadUrl,progress).ConfigureAwait(false);return;}
                catch(Exception ex){last=ex;}
            }
            throw new InvalidOperationException(
                "Le transfert sécurisé de la maquette a été interrompu après plusieurs tentatives. Relancez la publication : aucune donnée BCF n'a été modifiée.",
                last);
        }

        /// <summary>
        /// Sends the file in the part order the portal planned, and returns one part number and
        /// ETag per part. Example: a 13,000,000-byte file with 6,291,456-byte parts needs
        /// ceil(2.07) = 3 parts, and the last part carries 417,088 bytes.
        /// </summary>
        private static async Task<PortalModelSourceCompletedPart[]> UploadR2MultipartAsync(
            string filePath,
            PortalModelSourceIntent intent,
            Action<long,long> progress)
        {
            // A zero-byte file always fails here or at the part-count check, because the plan
            // cannot contain zero parts.
            if(string.IsNullOrWhiteSpace(intent.multipartUploadId)||
               intent.multipartParts==null||intent.multipartParts.Length==0)
                throw new InvalidOperationException("R2 n'a pas préparé toutes les parties de la maquette.");
            var file=new FileInfo(filePath);
            var chunkSize=intent.chunkSize>0?intent.chunkSize:RequiredChunkSize;
            // The part size must be between 5 MiB and 64 MiB inclusive, whether the portal
            // supplied it or the default is used.
            if(chunkSize<5242880||chunkSize>67108864)
                throw new InvalidOperationException("La taille de partie R2 fournie par le portail est invalide.");
            var parts=intent.multipartParts.OrderBy(part=>part.partNumber).ToArray();
            var expectedParts=(int)Math.Ceiling(file.Length/(double)chunkSize);
            // After sorting, the parts must be numbered exactly 1..n, and n must match what the
            // file length needs. This guarantees that part i covers bytes (i-1)*chunkSize onward.
            if(parts.Length!=expectedParts||parts.Where((part,index)=>part==null||part.partNumber!=index+1)
                .Any())throw new InvalidOperationException("Le plan de transfert R2 ne correspond pas à la taille de la maquette.");

            var completed=new PortalModelSourceCompletedPart[parts.Length];
            // One buffer is reused for every part. This works because each part's retries finish
            // before the next read overwrites the buffer.
            var buffer=new byte[chunkSize];
            long sent=0;
            if(progress!=null)progress(0,file.Length);
            using(var input=new FileStream(filePath,FileMode.Open,FileAccess.Read,
                FileShare.ReadWrite,chunkSize,FileOptions.Asynchronous|FileOptions.SequentialScan))
            {
                for(var index=0;index<parts.Length;index++)
                {
                    var count=(int)Math.Min(chunkSize,file.Length-sent);
                    var read=await ReadChunkAsync(input,buffer,count).ConfigureAwait(false);
                    // Every part except the last must be completely filled. A short read means the
                    // file changed since its length was taken.
                    if(read!=count)throw new EndOfStreamException("La lecture de la maquette NWD s'est interrompue.");
                    var etag=await UploadR2PartWithRetryAsync(parts[index].uploadUrl,buffer,read)
                        .ConfigureAwait(false);
                    completed[index]=new PortalModelSourceCompletedPart{
                        partNumber=parts[index].partNumber,etag=etag
                    };
                    sent+=read;
                    if(progress!=null)progress(sent,file.Length);
                }
            }
            return completed;
        }

        /// <summary>
        /// Makes up to four attempts for one part, waiting 0, 3, 10 and 20 seconds. It resends the
        /// same bytes from the buffer each time.
        /// </summary>
        private static async Task<string> UploadR2PartWithRetryAsync(
            string uploadUrl,
            byte[] bytes,
            int count)
        {
            Exception last=null;
            var delays=new[]{0,3000,10000,20000};
            foreach(var delay in delays)
            {
                if(delay>0)await Task.Delay(delay).ConfigureAwait(false);
                try{return await UploadR2PartAsync(uploadUrl,bytes,count).ConfigureAwait(false);}
                catch(Exception ex){last=ex;}
            }
            throw new InvalidOperationException("Une partie de la maquette n'a pas pu être transférée vers R2.",last);
        }

        /// <summary>
        /// Accepts only an absolute HTTPS URL whose host ends with the expected storage domain
        /// suffix. Anything else fails before a connection is opened.
        /// </summary>
        private static async Task<string> UploadR2PartAsync(string uploadUrl,byte[] bytes,int count)
        {
            Uri uri;
            if(!Uri.TryCreate(uploadUrl,UriKind.Absolute,out uri)||
               !string.Equals(uri.Scheme,Uri.UriSchemeHttps,StringComparison.OrdinalIgnoreCase)||
               !uri.Host.EndsWith(".r2.cloudflarestorage.com",StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("L'adresse de partie R2 fournie par le portail est invalide.");
            var request=(HttpWebRequest)WebRequest.Create(uri);
            // With a fixed ContentLength and write buffering off, exactly count bytes stream out
            // without being copied into memory a second time.
            request.Method="PUT";request.ContentLength=count;
            request.AllowWriteStreamBuffering=false;request.KeepAlive=true;
            request.Timeout=300000;request.ReadWriteTimeout=300000;
            try{
                using(var stream=await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false))
                    await stream.WriteAsync(bytes,0,count).ConfigureAwait(false);
                using(var response=(HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
                {
                    var etag=response.Headers[HttpResponseHeader.ETag];
                    // The ETag header is the proof that the part was stored, and the multipart
                    // completion needs it, so a 2xx reply without an ETag counts as a failure.
                    if(string.IsNullOrWhiteSpace(etag))throw new InvalidOperationException("R2 n'a pas confirmé la partie reçue.");
                    return etag;
                }
            }catch(WebException ex){throw StorageError(ex,"Impossible de transférer une partie de la maquette vers R2.");}
        }

        /// <summary>
        /// Streams the entire file in one PUT to a signed URL on the expected HTTPS host suffix.
        /// Progress is reported after each buffer is written.
        /// </summary>
        private static async Task UploadSignedAsync(
            string filePath,
            string signedUploadUrl,
            Action<long,long> progress)
        {
            Uri uri;
            if(!Uri.TryCreate(signedUploadUrl,UriKind.Absolute,out uri)||
               !string.Equals(uri.Scheme,Uri.UriSchemeHttps,StringComparison.OrdinalIgnoreCase)||
               !uri.Host.EndsWith(".supabase.co",StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("L'adresse de dépôt sécurisé fournie par le portail est invalide.");

            var file=new FileInfo(filePath);
            var request=(HttpWebRequest)WebRequest.Create(uri);
            request.Method="PUT";
            request.ContentType="application/octet-stream";
            // The length is fixed from the size measured before the write starts. If the file
            // grows or shrinks, the bytes written no longer match the declared length.
            request.ContentLength=file.Length;
            request.AllowWriteStreamBuffering=false;
            request.KeepAlive=true;
            // Multi-GB content can remain accepted for several minutes after the
            // client has written the final byte.  A write-inactivity timeout is
            // not a truthful failure indicator; the HTTP status below is.
            request.Timeout=7200000;request.ReadWriteTimeout=300000;
            // Asks storage not to overwrite an existing object at this path.
            request.Headers["x-upsert"]="false";
            try{
                var buffer=new byte[RequiredChunkSize];
                var sent=0L;
                if(progress!=null)progress(0,file.Length);
                using(var input=new FileStream(filePath,FileMode.Open,FileAccess.Read,
                    FileShare.ReadWrite,RequiredChunkSize,FileOptions.Asynchronous|FileOptions.SequentialScan))
                using(var output=await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false))
                {
                    int read;
                    while((read=await input.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false))>0)
                    {
                        await output.WriteAsync(buffer,0,read).ConfigureAwait(false);
                        sent+=read;
                        if(progress!=null)progress(sent,file.Length);
                    }
                }
                using(var response=(HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
                    if((int)response.StatusCode<200||(int)response.StatusCode>=300)
                        throw new InvalidOperationException("Le stockage n'a pas confirmé la réception de la maquette.");
            }catch(WebException ex){throw StorageError(ex,"Impossible de transférer la maquette vers le stockage sécurisé.");}
        }

        /// <summary>
        /// Creates the resumable upload with an empty POST. The total length, the portal's
        /// signature token and base64 metadata naming the bucket and object all travel as headers.
        /// Returns the absolute URL that later PATCH and HEAD requests use.
        /// </summary>
        private static async Task<Uri> CreateTusUploadAsync(
            FileInfo file,
            PortalModelSourceIntent intent)
        {
            var request=(HttpWebRequest)WebRequest.Create(intent.uploadEndpoint);
            request.Method="POST";
            request.ContentLength=0;
            request.Timeout=30000;
            request.ReadWriteTimeout=30000;
            request.Headers["Tus-Resumable"]=TusVersion;
            request.Headers["Upload-Length"]=file.Length.ToString(CultureInfo.InvariantCulture);
            request.Headers["x-signature"]=intent.uploadToken;
            request.Headers["x-upsert"]="false";
            request.Headers["Upload-Metadata"]=Metadata("bucketName",intent.bucket)+","+
                Metadata("objectName",intent.objectPath)+","+
                Metadata("contentType","application/octet-stream")+","+
                Metadata("cacheControl","3600");
            try{
                using(var response=(HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
                {
                    var location=response.Headers[HttpResponseHeader.Location];
                    if(string.IsNullOrWhiteSpace(location))
                        throw new InvalidOperationException("Le stockage n'a pas ouvert le transfert reprenable.");
                    return new Uri(new Uri(intent.uploadEndpoint),location);
                }
            }catch(WebException ex){throw StorageError(ex,"Impossible d'ouvrir le transfert reprenable de la maquette.");}
        }

        /// <summary>
        /// Makes up to five attempts, waiting 0, 3, 5, 10 and 20 seconds. After each failure it
        /// asks the server for its offset with HEAD. If the server got past this chunk's start,
        /// that offset is returned, and the caller rereads from there instead of resending bytes
        /// already stored.
        /// </summary>
        private static async Task<long> PatchTusChunkWithRetryAsync(
            Uri uploadUrl,
            byte[] bytes,
            int count,
            long offset)
        {
            Exception last=null;
            var delays=new[]{0,3000,5000,10000,20000};
            foreach(var delay in delays)
            {
                if(delay>0)await Task.Delay(delay).ConfigureAwait(false);
                try{
                    return await PatchTusChunkAsync(uploadUrl,bytes,count,offset)
                        .ConfigureAwait(false);
                }catch(Exception exception){
                    last=exception;
                    var definitiveOffset=await TryReadTusOffsetAsync(uploadUrl)
                        .ConfigureAwait(false);
                    // -1 from a failed HEAD, or an unchanged offset, never passes this test, so
                    // the same chunk is retried at the same offset.
                    if(definitiveOffset>offset)
                        return definitiveOffset;
                }
            }
            throw new InvalidOperationException(
                "Le transfert NWD n'a pas pu reprendre après plusieurs tentatives.",last);
        }

        /// <summary>
        /// Sends one chunk with Upload-Offset set to where the server should already be. Returns
        /// the server's new offset, or offset+count when the reply lacks a parsable Upload-Offset
        /// header.
        /// </summary>
        private static async Task<long> PatchTusChunkAsync(
            Uri uploadUrl,
            byte[] bytes,
            int count,
            long offset)
        {
            var request=(HttpWebRequest)WebRequest.Create(uploadUrl);
            request.Method="PATCH";
            request.ContentType="application/offset+octet-stream";
            request.ContentLength=count;
            request.AllowWriteStreamBuffering=false;
            request.Timeout=120000;
            request.ReadWriteTimeout=120000;
            request.Headers["Tus-Resumable"]=TusVersion;
            request.Headers["Upload-Offset"]=offset.ToString(CultureInfo.InvariantCulture);
            using(var output=await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false))
                await output.WriteAsync(bytes,0,count).ConfigureAwait(false);
            using(var response=(HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            {
                long parsed;
                // NumberStyles.None accepts plain digits only, so a signed or spaced value falls
                // back to offset+count.
                return long.TryParse(response.Headers["Upload-Offset"],NumberStyles.None,
                    CultureInfo.InvariantCulture,out parsed)
                    ? parsed : offset+count;
            }
        }

        /// <summary>
        /// Every failure, whether network error, error status or missing or unparsable header, is
        /// reported as -1 instead of an exception, so a failed check never hides the original
        /// upload error.
        /// </summary>
        private static async Task<long> TryReadTusOffsetAsync(Uri uploadUrl)
        {
            try
            {
                var request=(HttpWebRequest)WebRequest.Create(uploadUrl);
                request.Method="HEAD";
                request.Timeout=15000;
                request.Headers["Tus-Resumable"]=TusVersion;
                using(var response=(HttpWebResponse)await request.GetResponseAsync().WithTimeout(request)
                    .ConfigureAwait(false))
                {
                    long parsed;
                    return long.TryParse(response.Headers["Upload-Offset"],
                        NumberStyles.None,CultureInfo.InvariantCulture,out parsed)
                        ? parsed : -1;
                }
            }
            catch{return -1;}
        }
        /// <summary>
        /// A single ReadAsync may return fewer bytes than asked for, so reading repeats until count
        /// bytes arrive. Fewer than count are returned only at end of stream, and callers treat
        /// that as an error.
        /// </summary>
        private static async Task<int> ReadChunkAsync(Stream input,byte[] buffer,int count)
        {
            var total=0;
            while(total<count)
            {
                var read=await input.ReadAsync(buffer,total,count-total).ConfigureAwait(false);
                if(read==0)break;
                total+=read;
            }
            return total;
        }

        /// <summary>
        /// Produces one "key base64value" pair for the Upload-Metadata header. For example,
        /// ("cacheControl","3600") gives "cacheControl MzYwMA==". A null value encodes as an empty
        /// string.
        /// </summary>
        private static string Metadata(string key,string value)
        {
            return key+" "+Convert.ToBase64String(Encoding.UTF8.GetBytes(value??string.Empty));
        }

        /// <summary>
        /// First requires a signed-in identity with a token and a project id. Then it refuses
        /// profiles without topic-editing rights, as well as the "company_contributor" role even
        /// when it has those rights.
        /// </summary>
        private static void EnsureAccess(PortalIdentity identity,PortalProjectAccess access)
        {
            if(identity==null||access==null||
               string.IsNullOrWhiteSpace(identity.Token)||string.IsNullOrWhiteSpace(access.Id))
                throw new InvalidOperationException("Reconnectez-vous au portail ORVALIS avant de publier une maquette.");
            if(!access.CanEditTopics||string.Equals(access.Role,"company_contributor",StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Votre profil ne peut pas publier une maquette.");
        }

        /// <summary>
        /// Uses the "message" field from a JSON error body when there is one. An unreadable or
        /// non-JSON body is ignored, and the fallback text is used. The error response is disposed
        /// either way.
        /// </summary>
        private static InvalidOperationException PortalError(WebException ex,string fallback)
        {
            var message=string.Empty;
            var response=ex.Response as HttpWebResponse;
            if(response!=null)using(response)
                using(var reader=new StreamReader(response.GetResponseStream()??Stream.Null,Encoding.UTF8))
                try{message=Json.Deserialize<PortalModelSourceError>(reader.ReadToEnd())?.message;}
                catch{}
            return new InvalidOperationException(string.IsNullOrWhiteSpace(message)?fallback:message,ex);
        }

        /// <summary>
        /// Storage replies are not parsed, so any body text is appended raw after the fallback
        /// text. The original WebException stays as the inner exception.
        /// </summary>
        private static InvalidOperationException StorageError(WebException ex,string fallback)
        {
            var message=string.Empty;
            var response=ex.Response as HttpWebResponse;
            if(response!=null)using(response)
                using(var reader=new StreamReader(response.GetResponseStream()??Stream.Null,Encoding.UTF8))
                    message=reader.ReadToEnd();
            return new InvalidOperationException(
                string.IsNullOrWhiteSpace(message)?fallback:fallback+" "+message,ex);
        }
    }
}
