/*
 * Holds a session's project details: the id and name are fixed at construction, and the other
 * fields are editable strings.
 */
namespace Lanrilor.Bcf.Core
{
    /// <summary>Métadonnées d'affaire sauvegardées dans la session BCF.</summary>
    public sealed class BcfSessionProject
    {
        public BcfSessionProject(string metronomeProjectId, string projectName)
        {
            MetronomeProjectId = metronomeProjectId;
            ProjectName = projectName;
        }

        public string MetronomeProjectId { get; }
        public string ProjectName { get; }
        /// <summary>
        /// The settable fields start as empty strings, not null.
        /// </summary>
        public string ProjectCode { get; set; } = string.Empty;
        public string Client { get; set; } = string.Empty;
        public string Operation { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ImageUrl { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string DeclaredModels { get; set; } = string.Empty;
    }
}
