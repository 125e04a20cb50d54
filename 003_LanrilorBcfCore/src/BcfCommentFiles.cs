/*
 * Rules shared by every comment attachment: the accepted formats and their content types, the
 * 4 MiB limit per file, a content check against the format's signature, and local names that
 * always stay inside the repository's assets folder. Staging copies picked files into that
 * folder under a name derived from their SHA-256, so identical files share one copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Lanrilor.Bcf.Core
{
    public static class BcfCommentFiles
    {
        const long MaxBytes = 4L * 1024L * 1024L;

        static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".pdf", "application/pdf" },
            { ".txt", "text/plain" },
            { ".csv", "text/csv" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" }
        };

        /// <summary>
        /// Content type by extension; any other extension throws InvalidDataException.
        /// </summary>
        public static string ContentType(string fileName)
        {
            string contentType;
            if (!ContentTypes.TryGetValue(Path.GetExtension(fileName ?? string.Empty), out contentType))
                throw new InvalidDataException("Format de pièce jointe non pris en charge : " + Path.GetFileName(fileName ?? string.Empty) + " (PNG, JPG, PDF, TXT, CSV, DOCX, XLSX).");
            return contentType;
        }

        /// <summary>
        /// Reads a whole attachment after checking its format, its size (1 byte to 4 MiB) and that
        /// its first bytes match the format.
        /// </summary>
        public static byte[] ReadValidated(string path)
        {
            var contentType = ContentType(path);
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("Pièce jointe introuvable : " + Path.GetFileName(path), path);
            if (info.Length == 0 || info.Length > MaxBytes)
                throw new InvalidDataException("Une pièce jointe doit peser au plus 4 Mo : " + info.Name);
            var bytes = File.ReadAllBytes(path);
            if (!HasSignature(contentType, bytes))
                throw new InvalidDataException("Le contenu de la pièce jointe ne correspond pas à son format : " + info.Name);
            return bytes;
        }

        static bool HasSignature(string contentType, byte[] bytes)
        {
            switch (contentType)
            {
                case "image/png": return StartsWith(bytes, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A);
                case "image/jpeg": return StartsWith(bytes, 0xFF, 0xD8, 0xFF);
                case "application/pdf": return StartsWith(bytes, 0x25, 0x50, 0x44, 0x46);
                case "text/plain":
                case "text/csv": return true;
                default: return StartsWith(bytes, 0x50, 0x4B, 0x03, 0x04);
            }
        }

        static bool StartsWith(byte[] bytes, params byte[] signature)
        {
            return bytes.Length >= signature.Length && signature.Select((value, index) => bytes[index] == value).All(same => same);
        }

        /// <summary>
        /// Full path of a local attachment name inside the assets folder. A name that is empty,
        /// rooted, or leads out of the folder throws InvalidDataException.
        /// </summary>
        public static string ResolveLocalPath(string assetsPath, string localName)
        {
            if (string.IsNullOrWhiteSpace(assetsPath) || string.IsNullOrWhiteSpace(localName) || Path.IsPathRooted(localName))
                throw new InvalidDataException("Chemin de pièce jointe non valide.");
            var root = Path.GetFullPath(assetsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(root, localName));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Chemin de pièce jointe non valide : " + localName);
            return path;
        }

        /// <summary>
        /// Copies each file, after validation, into the assets folder as comment-{sha256}.{ext}
        /// and returns draft attachments pointing at those copies. Nothing is copied when any
        /// file fails its checks.
        /// </summary>
        public static List<BcfCommentAttachment> StageFiles(IEnumerable<string> paths, string assetsPath)
        {
            var files = (paths ?? Enumerable.Empty<string>()).Select(path => new { Path = path, Bytes = ReadValidated(path) }).ToList();
            Directory.CreateDirectory(assetsPath);
            var staged = new List<BcfCommentAttachment>();
            foreach (var file in files)
            {
                string digest;
                using (var sha = SHA256.Create()) digest = string.Concat(sha.ComputeHash(file.Bytes).Select(value => value.ToString("x2")));
                var localName = "comment-" + digest + Path.GetExtension(file.Path).ToLowerInvariant();
                var localPath = ResolveLocalPath(assetsPath, localName);
                if (!File.Exists(localPath)) File.WriteAllBytes(localPath, file.Bytes);
                staged.Add(new BcfCommentAttachment
                {
                    AssetId = "asset-" + digest,
                    FileName = Path.GetFileName(file.Path),
                    ContentType = ContentType(file.Path),
                    LocalFile = localName,
                    ByteLength = file.Bytes.LongLength
                });
            }
            return staged;
        }

        /// <summary>
        /// True when the comment was written by this portal account: only those comments may be
        /// edited or deleted from here.
        /// </summary>
        public static bool IsOwn(BcfComment comment, PortalIdentity identity)
        {
            return comment != null && identity != null && !comment.IsDeleted
                && !string.IsNullOrWhiteSpace(identity.Id)
                && string.Equals(comment.CreatedByUserId, identity.Id, StringComparison.OrdinalIgnoreCase);
        }
    }
}
