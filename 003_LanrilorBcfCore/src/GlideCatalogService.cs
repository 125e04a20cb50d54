/*
 * Reads three comma-separated exports (projects, company packages and areas) into records used to
 * pick a project and list its companies, lots and areas. Each file path is fixed once, at
 * construction, from an argument, an environment variable or a default folder. Every Load method
 * first checks that its file exists. It then streams rows through ReadRows, which keys each cell
 * by its normalized header, and reads cells through Get with fallback column names. Companies and
 * areas are filtered to one project by MatchesProject, so the project passed in normally comes
 * from LoadProjects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// One deduplicated row of the projects export; every string defaults to empty, so none is ever
    /// null.
    /// </summary>
    public sealed class GlideProject
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ImageUrl { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public bool Archived { get; set; }
        /// <summary>
        /// Raw text of the declared-models column, kept as read and not split.
        /// </summary>
        public string DeclaredModels { get; set; } = string.Empty;
        public override string ToString()
        {
            // Display text used in pick lists: archived projects get a suffix so they stand apart
            // from active ones.
            return Title + (Archived ? " [Archivee]" : string.Empty);
        }
    }

    public sealed class GlideProjectCompany
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string LogoUrl { get; set; } = string.Empty;
        /// <summary>
        /// Unique lot names for this company in the selected project, sorted once LoadCompanies has
        /// read every row.
        /// </summary>
        public List<string> Lots { get; set; } = new List<string>();
        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class GlideCatalogService
    {
        /// <summary>
        /// Folder used when neither the argument nor the environment variable gives a path.
        /// </summary>
        public const string DefaultRoot = @"\\203.0.113.10\02 - affaires\02.2 - SYNTHESE\ZZ - METRONOME";

        /// <summary>
        /// Each path is the first non-blank of the argument, its environment variable and a file
        /// under DefaultRoot. The choice is made once, so environment changes after construction
        /// are not seen.
        /// </summary>
        public GlideCatalogService(string projectsPath = null, string packagesPath = null,
            string areasPath = null)
        {
            ProjectsPath = First(projectsPath,
                Environment.GetEnvironmentVariable("METRONOME_PROJECTS"),
                Path.Combine(DefaultRoot, "Projects.csv"));
            PackagesPath = First(packagesPath,
                Environment.GetEnvironmentVariable("METRONOME_PACKAGES"),
                Path.Combine(DefaultRoot, "Packages.csv"));
            AreasPath = First(areasPath,
                Environment.GetEnvironmentVariable("METRONOME_AREAS"),
                Path.Combine(DefaultRoot, "Areas.csv"));
        }

        public string ProjectsPath { get; }
        public string PackagesPath { get; }
        public string AreasPath { get; }

        public IList<GlideProject> LoadProjects()
        {
            Require(ProjectsPath, "Projects.csv");
            // Id comes from the Row ID column, else Project/ID. A project is archived when the
            // flag column reads true, 1 or yes, or when the status text contains "archiv" in any
            // case, so "Archivée" counts. Rows without a title are dropped, and repeated Id|Title
            // pairs, compared ignoring case, keep their first row. Active projects come first
            // because false sorts before true, then titles in current-culture order.
            return ReadRows(ProjectsPath)
                .Select(row => new GlideProject
                {
                    Id = Get(row, "Row ID", "Project/ID"),
                    Title = Get(row, "Title", "Project/Title"),
                    Description = Get(row, "Description"),
                    ImageUrl = Get(row, "Image"),
                    Status = Get(row, "Archived/Text"),
                    Archived = IsTrue(Get(row, "Archived/true/false"))
                        || Get(row, "Archived/Text").IndexOf("archiv",
                            StringComparison.OrdinalIgnoreCase) >= 0,
                    DeclaredModels = Get(row, "Packages (dev)/All Package Models")
                })
                .Where(project => !string.IsNullOrWhiteSpace(project.Title))
                .GroupBy(project => project.Id + "|" + project.Title,
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(project => project.Archived)
                .ThenBy(project => project.Title,
                    StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public IList<GlideProjectCompany> LoadCompanies(GlideProject project)
        {
            // A null project gives an empty list without touching the file, so no missing-file
            // exception is raised then.
            if (project == null)
            {
                return new List<GlideProjectCompany>();
            }
            Require(PackagesPath, "Packages.csv");
            var result = new Dictionary<string, GlideProjectCompany>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var row in ReadRows(PackagesPath))
            {
                if (!MatchesProject(row, project))
                {
                    continue;
                }
                string companyId = Get(row, "Company/ID");
                string companyName = Get(row, "Company/Name");
                if (string.IsNullOrWhiteSpace(companyName))
                {
                    continue;
                }
                // Rows are grouped by company ID, falling back to the name when the ID is blank. A
                // company listed once with an ID and once without therefore yields two entries.
                string key = string.IsNullOrWhiteSpace(companyId)
                    ? companyName : companyId;
                GlideProjectCompany company;
                // The first row seen for a key sets Id, Name and LogoUrl; later rows for the same
                // key only add lots.
                if (!result.TryGetValue(key, out company))
                {
                    company = new GlideProjectCompany
                    {
                        Id = companyId,
                        Name = companyName,
                        LogoUrl = Get(row, "Company/Logo")
                    };
                    result.Add(key, company);
                }
                // The lot comes from Name/Text, else Name, and is compared ignoring case in the
                // current culture. "Lot A" and "LOT A" therefore keep only the spelling seen
                // first.
                string lot = Get(row, "Name/Text", "Name");
                if (!string.IsNullOrWhiteSpace(lot) &&
                    !company.Lots.Any(existing => string.Equals(existing, lot,
                        StringComparison.CurrentCultureIgnoreCase)))
                {
                    company.Lots.Add(lot);
                }
            }
            foreach (var company in result.Values)
            {
                // Lots are sorted only after all rows are read, and each list is replaced by a new
                // sorted one.
                company.Lots = company.Lots.OrderBy(
                    lot => lot, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            return result.Values.OrderBy(company => company.Name,
                StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public IList<string> LoadAreas(GlideProject project)
        {
            // A null project gives an empty list without reading the file.
            if (project == null)
            {
                return new List<string>();
            }
            Require(AreasPath, "Areas.csv");
            // Area names are grouped ignoring case, and each keeps its smallest order. A blank or
            // non-integer order becomes int.MaxValue, which sorts after numbered areas; ties sort
            // by name. Example: "Niveau 2" with orders 5 and blank keeps 5, while "Toiture" with
            // only blank orders lands last.
            return ReadRows(AreasPath)
                .Where(row => MatchesProject(row, project))
                .Select(row => new { Name = Get(row, "Name", "Area/Name"),
                    Order = ParseOrder(Get(row, "Order/Current Area number",
                        "Order")) })
                .Where(area => !string.IsNullOrWhiteSpace(area.Name))
                .GroupBy(area => area.Name,
                    StringComparer.CurrentCultureIgnoreCase)
                .Select(group => group.OrderBy(area => area.Order).First())
                .OrderBy(area => area.Order)
                .ThenBy(area => area.Name,
                    StringComparer.CurrentCultureIgnoreCase)
                .Select(area => area.Name)
                .ToList();
        }

        /// <summary>
        /// A project Id read from the projects export is compared with each row's Project/ID. Only
        /// when the project has no Id does matching fall back to the title, ignoring case.
        /// Otherwise a row with the right title but a different or blank Project/ID is rejected.
        /// </summary>
        private static bool MatchesProject(
            IDictionary<string, string> row, GlideProject project)
        {
            string projectId = Get(row, "Project/ID");
            string projectTitle = Get(row, "Project/Title");
            if (string.IsNullOrWhiteSpace(project.Id))
            {
                return string.Equals(projectTitle, project.Title,
                    StringComparison.CurrentCultureIgnoreCase);
            }
            return string.Equals(projectId, project.Id,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses with the invariant culture, allowing surrounding spaces and a sign. "12" gives
        /// 12, while "1.5", "" or "n/a" give int.MaxValue so such areas sort last.
        /// </summary>
        private static int ParseOrder(string value)
        {
            int result;
            return int.TryParse(value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out result)
                ? result : int.MaxValue;
        }

        /// <summary>
        /// This is a lazy iterator: the file opens only when enumerated and closes when enumeration
        /// ends or is abandoned. Fields are split on commas with optional quotes and are not
        /// trimmed here, because Get trims them.
        /// </summary>
        private static IEnumerable<IDictionary<string, string>> ReadRows(
            string path)
        {
            using (var parser = new TextFieldParser(path))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(",");
                parser.HasFieldsEnclosedInQuotes = true;
                parser.TrimWhiteSpace = false;
                // An empty file yields no rows, not even a header.
                if (parser.EndOfData)
                {
                    yield break;
                }
                // The first record is the header row; its names become the keys of every later
                // row.
                string[] headers = (parser.ReadFields() ?? new string[0])
                    .Select(NormalizeHeader).ToArray();
                while (!parser.EndOfData)
                {
                    string[] fields;
                    try
                    {
                        fields = parser.ReadFields() ?? new string[0];
                    }
                    catch (MalformedLineException)
                    {
                        // A line the parser cannot read is skipped, and reading goes on with the
                        // next line.
                        continue;
                    }
                    // Keys ignore case, so "project/id" finds "Project/ID".
                    var row = new Dictionary<string, string>(
                        StringComparer.OrdinalIgnoreCase);
                    // Fields beyond the header count are dropped and missing ones become empty. If
                    // two headers normalize to the same name, the later column overwrites the
                    // earlier one.
                    for (int i = 0; i < headers.Length; i++)
                    {
                        row[headers[i]] = i < fields.Length
                            ? fields[i] ?? string.Empty : string.Empty;
                    }
                    yield return row;
                }
            }
        }

        private static string NormalizeHeader(string value)
        {
            // Strips surrounding whitespace and a leading byte-order mark left by some exporters,
            // so the first header still matches.
            value = (value ?? string.Empty).Trim().TrimStart('\uFEFF');
            // Any header containing "Row ID" anywhere, ignoring case, becomes exactly "Row ID";
            // for example, "Project Row ID" maps to "Row ID".
            if (value.LastIndexOf("Row ID", StringComparison.OrdinalIgnoreCase) >= 0
                && value.IndexOf("Row ID", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Row ID";
            }
            return value;
        }

        /// <summary>
        /// Returns the first non-blank value among the given column names, in order, trimmed, and
        /// never null. For example, a blank Row ID with Project/ID "P7" returns "P7", and no match
        /// returns empty.
        /// </summary>
        private static string Get(IDictionary<string, string> row,
            params string[] names)
        {
            foreach (var name in names)
            {
                string value;
                if (row.TryGetValue(name, out value)
                    && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return string.Empty;
        }

        private static bool IsTrue(string value)
        {
            // Only exact "true", "1" or "yes", ignoring case, count as true. Null, "oui" and "
            // true" with a space give false.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private static string First(params string[] values)
        {
            // The result is never null; with a non-blank default last, it is never empty either.
            return values.FirstOrDefault(
                value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        private static void Require(string path, string label)
        {
            // The exception carries the label in its message and the full path in its FileName.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    "Export METRONOME introuvable : " + label, path);
            }
        }
    }
}
