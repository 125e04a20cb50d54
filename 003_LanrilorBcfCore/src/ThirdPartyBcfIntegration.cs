/*
 * Turns a topic read from an outside BCF file into a new local topic with a fresh GUID, the
 * caller's index, status Active, cleaned labels and a newly captured viewpoint. Source comments
 * are copied and a trace comment is added. The result is then passed to LanrilorTopicContext.Mark,
 * which is told 2D for an AutoCAD host and 3D otherwise.
 */
namespace Lanrilor.Bcf.Core
{
    public static class ThirdPartyBcfIntegration
    {
        public static BcfTopic CreateTopic(BcfTopic source, BcfViewpoint recapturedViewpoint, int index, string author, string projectStage, string sourceFile, LanrilorHostKind hostKind)
        {
            if (source == null) throw new System.ArgumentNullException("source");
            if (recapturedViewpoint == null) throw new System.ArgumentNullException("recapturedViewpoint");
            if (index <= 0) throw new System.ArgumentOutOfRangeException("index");
            // A blank author falls back to the current OS user name. Only the file name of the
            // source path is kept, for the reference and the trace text.
            var now=System.DateTime.UtcNow; var effectiveAuthor=string.IsNullOrWhiteSpace(author)?System.Environment.UserName:author.Trim(); var file=string.IsNullOrWhiteSpace(sourceFile)?"BCF tiers":System.IO.Path.GetFileName(sourceFile); var sourceGuid=source.Guid??string.Empty;
            // Labels are split on ';' or ',' and trimmed. Entries starting with LANRILOR_CONTEXT: or
            // LANRILOR_HOST: are dropped and BCF_TIERS is added. Of case-insensitive duplicates the
            // first is kept, so "A; b,LANRILOR_HOST:x, a" becomes A;b;BCF_TIERS.
            var labels = System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Where(System.Linq.Enumerable.Where(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select((source.Labels??string.Empty).Split(new[]{';',','},System.StringSplitOptions.RemoveEmptyEntries),value=>value.Trim()),value=>value.Length>0),value=>!value.StartsWith("LANRILOR_CONTEXT:",System.StringComparison.OrdinalIgnoreCase)),value=>!value.StartsWith("LANRILOR_HOST:",System.StringComparison.OrdinalIgnoreCase)),new[]{"BCF_TIERS"}),System.StringComparer.OrdinalIgnoreCase);
            // Stage prefers projectStage, then the source stage, then Coordination.
            // SourceReference records file|source GUID so the origin stays traceable.
            var topic=new BcfTopic{Guid=System.Guid.NewGuid().ToString("D"),Index=index,Title=string.IsNullOrWhiteSpace(source.Title)?"Sujet BCF tiers":source.Title.Trim(),Description=source.Description??string.Empty,TopicType=string.IsNullOrWhiteSpace(source.TopicType)?"Issue":source.TopicType,Status="Active",Priority=string.IsNullOrWhiteSpace(source.Priority)?"Normal":source.Priority,AssignedTo=source.AssignedTo??string.Empty,Stage=string.IsNullOrWhiteSpace(projectStage)?(string.IsNullOrWhiteSpace(source.Stage)?"Coordination":source.Stage):projectStage,Labels=string.Join(";",labels),Zone=source.Zone??string.Empty,Lot=source.Lot??string.Empty,Company=source.Company??string.Empty,Decision=source.Decision??string.Empty,ProposedSolution=source.ProposedSolution??string.Empty,SourceKind="ExternalBcf",SourceReference=file+"|"+sourceGuid,IncludeInReport=true,CreationDate=now,CreationAuthor=effectiveAuthor,ModifiedDate=now,ModifiedAuthor=effectiveAuthor,DueDate=source.DueDate,Viewpoint=recapturedViewpoint};
            // Copied comments get new GUIDs and an empty viewpoint link, because the source
            // viewpoints are not carried over.
            foreach(var comment in source.Comments??System.Linq.Enumerable.Empty<BcfComment>()) if(comment!=null) topic.Comments.Add(new BcfComment{Guid=System.Guid.NewGuid().ToString("D"),Date=comment.Date,Author=string.IsNullOrWhiteSpace(comment.Author)?"Auteur BCF tiers":comment.Author,Text=comment.Text??string.Empty,ViewpointGuid=string.Empty});
            topic.Comments.Add(new BcfComment{Guid=System.Guid.NewGuid().ToString("D"),Date=now,Author=effectiveAuthor,Text="Sujet intégré depuis « "+file+" »"+(string.IsNullOrWhiteSpace(sourceGuid)?".":" — identifiant source "+sourceGuid+"."),ViewpointGuid=recapturedViewpoint.Guid??string.Empty});
            LanrilorTopicContext.Mark(topic,hostKind==LanrilorHostKind.AutoCad2D?LanrilorTopicContextKind.TwoDimensional:LanrilorTopicContextKind.ThreeDimensional,hostKind);
            return topic;
        }
    }
}
