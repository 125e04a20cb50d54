/*
 * Checks an update portal for a newer add-in version and downloads the package it names. It then
 * starts either an executable installer or a PowerShell script that applies a zip package.
 * CheckAsync fetches and validates a JSON manifest into a PortalUpdateInfo. DownloadAsync takes
 * that info, keeps the package only if its SHA-256 matches, and returns the file path.
 * LaunchInstaller hashes that path again before starting anything. Every download address, from
 * the manifest or from the caller, goes through ResolveDownloadUri, which keeps it on the portal's
 * scheme and host.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Lanrilor.Bcf.Core
{
    /// <summary>Mise à jour manuelle vérifiée par empreinte via le portail de mise à jour.</summary>
    public sealed class PortalUpdateService
    {
        /// <summary>
        /// Size cap of 96 MiB (100,663,296 bytes), applied both to the declared Content-Length and
        /// to the bytes actually read.
        /// </summary>
        private const long MaxPackageBytes = 96L * 1024L * 1024L;
        /// <summary>
        /// A single shared serializer, with the JSON input capped at 1 MiB of characters.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
        private readonly Uri _portal;

        public PortalUpdateService(string portalUrl)
        {
            // Only an absolute URL is accepted; it becomes the base that manifest and package
            // addresses are resolved against.
            if (!Uri.TryCreate(portalUrl, UriKind.Absolute, out Uri portal)) throw new InvalidOperationException("L'adresse du portail de mise à jour est invalide.");
            _portal = portal;
        }

        /// <summary>
        /// Network and HTTP failures propagate from GetResponseAsync; only a response body that was
        /// received reaches ParseManifest.
        /// </summary>
        public async Task<PortalUpdateInfo> CheckAsync(string currentVersion)
        {
            // The leading slash makes the manifest path replace any path in the portal URL. The
            // current version is escaped into the query, and null becomes an empty value.
            var manifestUri = new Uri(_portal, "/plugin-updates/manifest.json?v=" + Uri.EscapeDataString(currentVersion ?? string.Empty));
            var request = (HttpWebRequest)WebRequest.Create(manifestUri);
            request.Method = "GET";
            request.Accept = "application/json";
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            // Loopback requests skip the system proxy, so a portal on the local machine is reached
            // directly.
            if (manifestUri.IsLoopback) request.Proxy = null;
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                return ParseManifest(await reader.ReadToEndAsync().WithTimeout(request).ConfigureAwait(false), currentVersion, _portal);
        }

        public async Task<string> DownloadAsync(PortalUpdateInfo update, Action<int> progress = null)
        {
            // Only info that reports an available update may be downloaded.
            if (update == null || !update.UpdateAvailable) throw new InvalidOperationException("Aucune mise à jour n'est disponible.");
            // The installer is preferred only when both its URL and its hash are present;
            // otherwise the zip URL and the zip hash are used as a pair.
            var hasInstaller = !string.IsNullOrWhiteSpace(update.InstallerUrl) && !string.IsNullOrWhiteSpace(update.InstallerSha256);
            var selectedUrl = hasInstaller ? update.InstallerUrl : update.DownloadUrl;
            var selectedSha256 = hasInstaller ? update.InstallerSha256 : update.Sha256;
            // The URL is checked again here because the caller supplies the info object, so the
            // same host and HTTPS rules apply.
            var uri = ResolveDownloadUri(selectedUrl, _portal);
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRILOR", "BCF Manager", "Updates");
            Directory.CreateDirectory(root);
            // The package type follows the URL path's extension, case-insensitively: ".EXE" counts
            // as an installer, and anything else is stored as a zip.
            var extension = string.Equals(Path.GetExtension(uri.AbsolutePath), ".exe", StringComparison.OrdinalIgnoreCase) ? ".exe" : ".zip";
            // The file name carries the version, for example a name ending "-1.4.0-Installer.exe"
            // or "-1.4.0.zip". Repeated downloads of one version therefore land on the same path.
            var packagePath = Path.Combine(root, "LANRILOR-BCF-Manager-" + SafeVersion(update.LatestVersion) + (extension == ".exe" ? "-Installer.exe" : ".zip"));
            // A package already on disk is reused when its hash matches, so a second download of a
            // verified file is skipped.
            if (File.Exists(packagePath) && string.Equals(HashFile(packagePath), selectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                progress?.Invoke(100);
                return packagePath;
            }

            // The unique temporary name, together with FileMode.CreateNew, keeps two downloads
            // from writing into one file. The final path is never touched until the hash matches.
            var temporary = packagePath + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.Accept = "application/zip, application/octet-stream";
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                if (uri.IsLoopback) request.Proxy = null;
                using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
                {
                    // A missing Content-Length (reported as -1) or zero is rejected. This also
                    // guarantees a nonzero divisor in the progress calculation.
                    if (response.ContentLength <= 0 || response.ContentLength > MaxPackageBytes) throw new InvalidOperationException("La taille du paquet de mise à jour est invalide.");
                    using (var input = response.GetResponseStream() ?? Stream.Null)
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[64 * 1024];
                        long total = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length).WithTimeout(request).ConfigureAwait(false)) > 0)
                        {
                            total += read;
                            // The running total is checked too, in case the server sends more than
                            // it declared.
                            if (total > MaxPackageBytes) throw new InvalidOperationException("Le paquet de mise à jour dépasse la taille autorisée.");
                            await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            // Progress stops at 99 until verification finishes. For example,
                            // 50,331,648 of 100,663,296 bytes reports 50.
                            progress?.Invoke((int)Math.Min(99, total * 100 / response.ContentLength));
                        }
                        // A stream that ends early leaves total below the declared length and
                        // fails here.
                        if (total != response.ContentLength) throw new InvalidOperationException("Le téléchargement de la mise à jour est incomplet.");
                    }
                }
                // The hash is compared before the move, so only a verified file ever appears at
                // packagePath. Hashes are lowercase hex and the comparison ignores case.
                if (!string.Equals(HashFile(temporary), selectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La signature de contrôle de la mise à jour est invalide.");
                if (File.Exists(packagePath)) File.Delete(packagePath);
                File.Move(temporary, packagePath);
                progress?.Invoke(100);
                return packagePath;
            }
            finally
            {
                // After a successful move the temporary file is gone, so this only removes
                // leftovers from a failed or rejected download; errors here are swallowed.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { /* Nettoyage opportuniste. */ }
            }
        }

        /// <summary>
        /// The package is hashed once more right before launch. A null update leaves the expected
        /// hash null, so the comparison fails and the method throws.
        /// </summary>
        public void LaunchInstaller(string packagePath, PortalUpdateInfo update, int hostProcessId, string hostExecutable, string documentPath)
        {
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath)) throw new FileNotFoundException("Le paquet de mise à jour est introuvable.", packagePath);
            // An .exe package is checked against the installer hash; any other package is checked
            // against the zip hash.
            var expectedSha256 = string.Equals(Path.GetExtension(packagePath), ".exe", StringComparison.OrdinalIgnoreCase) ? update?.InstallerSha256 : update?.Sha256;
            if (!string.Equals(HashFile(packagePath), expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La vérification finale de la mise à jour a échoué.");
            if (string.Equals(Path.GetExtension(packagePath), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                // The installer receives the host process id to wait on, plus the executable and
                // document to reopen afterwards. Empty strings stand in for missing paths.
                var installerArguments = "--auto-update --wait-process " + hostProcessId.ToString() + " --relaunch " + Quote(hostExecutable ?? string.Empty) + " --document " + Quote(documentPath ?? string.Empty);
                Process.Start(new ProcessStartInfo
                {
                    FileName = packagePath,
                    Arguments = installerArguments,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(packagePath) ?? Path.GetTempPath()
                });
                return;
            }

            var updateRoot = Path.GetDirectoryName(packagePath) ?? Path.GetTempPath();
            var scriptPath = Path.Combine(updateRoot, "apply-lanrilor-bcf-update.ps1");
            // The script is written with a UTF-8 byte order mark because Windows PowerShell reads
            // BOM-less scripts in the system code page, which would garble the accented messages.
            File.WriteAllText(scriptPath, BuildInstallerScriptForDiagnostics(), new UTF8Encoding(true));
            var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            // If the system copy is not found, the bare name is resolved through the process
            // search path.
            if (!File.Exists(powershell)) powershell = "powershell.exe";
            // This branch only handles non-.exe packages, so the zip hash is passed for the
            // script's own check.
            var arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File " + Quote(scriptPath)
                + " -PackagePath " + Quote(packagePath)
                + " -ExpectedSha256 " + Quote(update.Sha256)
                + " -TargetProcessId " + hostProcessId.ToString()
                + " -RelaunchExecutable " + Quote(hostExecutable ?? string.Empty)
                + " -DocumentPath " + Quote(documentPath ?? string.Empty);
            Process.Start(new ProcessStartInfo
            {
                FileName = powershell,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = updateRoot
            });
        }

        /// <summary>
        /// Runs manifest parsing without a network call. An invalid portalUrl throws from the Uri
        /// constructor.
        /// </summary>
        public static PortalUpdateInfo ParseManifestForDiagnostics(string json, string currentVersion, string portalUrl)
        {
            return ParseManifest(json, currentVersion, new Uri(portalUrl));
        }

        /// <summary>
        /// Returns the text of the PowerShell script that LaunchInstaller writes to disk for zip
        /// packages.
        /// </summary>
        public static string BuildInstallerScriptForDiagnostics()
        {
            // The script waits up to 10 minutes, polling every 500 ms, for the host process to
            // exit, then hashes the package again. It expands the package into a unique staging
            // folder and copies the first matching bundle folder over the per-user plug-in folder.
            // Files are unblocked before and after the copy, and the host is relaunched with the
            // document if both paths still exist. Any failure is logged to update.log, reported in
            // a message box and ends with exit code 1.
            return "param(\n"
                + "    [Parameter(Mandatory=$true)][string]$PackagePath,\n"
                + "    [Parameter(Mandatory=$true)][string]$ExpectedSha256,\n"
                + "    [Parameter(Mandatory=$true)][int]$TargetProcessId,\n"
                + "    [string]$RelaunchExecutable = '',\n"
                + "    [string]$DocumentPath = ''\n"
                + ")\n"
                + "$ErrorActionPreference = 'Stop'\n"
                + "$updateRoot = Split-Path -Parent $PackagePath\n"
                + "$logPath = Join-Path $updateRoot 'update.log'\n"
                + "function Write-UpdateLog([string]$Message) {\n"
                + "    Add-Content -LiteralPath $logPath -Value ((Get-Date).ToString('s') + ' | ' + $Message) -Encoding UTF8\n"
                + "}\n"
                + "try {\n"
                + "    Write-UpdateLog 'Attente de la fermeture de l application Autodesk.'\n"
                + "    $deadline = (Get-Date).AddMinutes(10)\n"
                + "    while ((Get-Process -Id $TargetProcessId -ErrorAction SilentlyContinue) -and (Get-Date) -lt $deadline) {\n"
                + "        Start-Sleep -Milliseconds 500\n"
                + "    }\n"
                + "    if (Get-Process -Id $TargetProcessId -ErrorAction SilentlyContinue) { throw 'L application Autodesk est encore ouverte après le délai prévu.' }\n"
                + "    $actualHash = (Get-FileHash -LiteralPath $PackagePath -Algorithm SHA256).Hash\n"
                + "    if (-not [string]::Equals($actualHash, $ExpectedSha256, [System.StringComparison]::OrdinalIgnoreCase)) { throw 'Empreinte du paquet invalide.' }\n"
                + "    $staging = Join-Path $updateRoot ('staging-' + [Guid]::NewGuid().ToString('N'))\n"
                + "    New-Item -ItemType Directory -Path $staging | Out-Null\n"
                + "    Expand-Archive -LiteralPath $PackagePath -DestinationPath $staging -Force\n"
                + "    $source = Get-ChildItem -LiteralPath $staging -Directory -Recurse | Where-Object { $_.Name -eq 'LANRILOR.Bcf.Navisworks.bundle' } | Select-Object -First 1\n"
                + "    if (-not $source) { throw 'Bundle LANRILOR absent du paquet.' }\n"
                + "    $pluginsRoot = Join-Path $env:APPDATA 'Autodesk\\ApplicationPlugins'\n"
                + "    $target = Join-Path $pluginsRoot 'LANRILOR.Bcf.Navisworks.bundle'\n"
                + "    Get-ChildItem -LiteralPath $source.FullName -Recurse -File | ForEach-Object { Unblock-File -LiteralPath $_.FullName }\n"
                + "    New-Item -ItemType Directory -Force -Path $pluginsRoot | Out-Null\n"
                + "    if (Test-Path -LiteralPath $target) { Remove-Item -LiteralPath $target -Recurse -Force }\n"
                + "    Copy-Item -LiteralPath $source.FullName -Destination $target -Recurse -Force\n"
                + "    Get-ChildItem -LiteralPath $target -Recurse -File | ForEach-Object { Unblock-File -LiteralPath $_.FullName }\n"
                + "    Remove-Item -LiteralPath $staging -Recurse -Force\n"
                + "    Write-UpdateLog 'Mise à jour installée avec succès.'\n"
                + "    if ($RelaunchExecutable -and (Test-Path -LiteralPath $RelaunchExecutable)) {\n"
                + "        if ($DocumentPath -and (Test-Path -LiteralPath $DocumentPath)) { Start-Process -FilePath $RelaunchExecutable -ArgumentList @('\"' + $DocumentPath + '\"') }\n"
                + "        else { Start-Process -FilePath $RelaunchExecutable }\n"
                + "    }\n"
                + "}\n"
                + "catch {\n"
                + "    Write-UpdateLog ('ECHEC | ' + $_.Exception.Message)\n"
                + "    Add-Type -AssemblyName PresentationFramework\n"
                + "    [System.Windows.MessageBox]::Show('La mise à jour LANRILOR a rencontré un problème. L application Autodesk peut être relancée. Le diagnostic est disponible ici : ' + $logPath, 'LANRILOR BCF Manager') | Out-Null\n"
                + "    exit 1\n"
                + "}\n";
        }

        /// <summary>
        /// A manifest is accepted only with the exact schema string, three parseable versions and a
        /// 64-character hex zip hash. The installer URL and installer hash are optional, but each
        /// is validated when present.
        /// </summary>
        private static PortalUpdateInfo ParseManifest(string json, string currentVersion, Uri portal)
        {
            var manifest = Json.Deserialize<UpdateManifest>(json ?? string.Empty);
            if (manifest == null || manifest.schema != "lanrilor-plugin-update/1") throw new InvalidOperationException("Le manifeste de mise à jour n'est pas reconnu.");
            // Version comparison treats missing components as lower. For example, a current
            // version of 1.2 counts as older than 1.2.0.
            if (!Version.TryParse(currentVersion, out Version current) || !Version.TryParse(manifest.latestVersion, out Version latest) || !Version.TryParse(manifest.minimumSupportedVersion, out Version minimum))
                throw new InvalidOperationException("Une version du manifeste de mise à jour est invalide.");
            if (string.IsNullOrWhiteSpace(manifest.sha256) || manifest.sha256.Length != 64 || manifest.sha256.Any(value => !Uri.IsHexDigit(value)))
                throw new InvalidOperationException("L'empreinte de la mise à jour est invalide.");
            var downloadUri = ResolveDownloadUri(manifest.downloadUrl, portal);
            Uri installerUri = null;
            if (!string.IsNullOrWhiteSpace(manifest.installerUrl))
            {
                installerUri = ResolveDownloadUri(manifest.installerUrl, portal);
            }
            if (!string.IsNullOrWhiteSpace(manifest.installerSha256) && (manifest.installerSha256.Length != 64 || manifest.installerSha256.Any(value => !Uri.IsHexDigit(value))))
                throw new InvalidOperationException("L'empreinte de l'installateur est invalide.");
            // An unparseable date is ignored rather than rejected.
            DateTime.TryParse(manifest.publishedAt, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime published);
            return new PortalUpdateInfo
            {
                LatestVersion = latest.ToString(),
                MinimumSupportedVersion = minimum.ToString(),
                DownloadUrl = downloadUri.AbsoluteUri,
                Sha256 = manifest.sha256.ToLowerInvariant(),
                InstallerUrl = installerUri?.AbsoluteUri ?? string.Empty,
                InstallerSha256 = (manifest.installerSha256 ?? string.Empty).ToLowerInvariant(),
                ReleaseNotes = (manifest.releaseNotes ?? new string[0]).Where(note => !string.IsNullOrWhiteSpace(note)).Take(8).ToArray(),
                PublishedAtUtc = published.ToUniversalTime(),
                UpdateAvailable = latest > current,
                Required = current < minimum
            };
        }

        /// <summary>
        /// A relative value resolves against the portal, so "/files/p.zip" lands on the portal's
        /// host. An absolute value must share the portal's scheme and authority, which covers both
        /// host and port.
        /// </summary>
        private static Uri ResolveDownloadUri(string value, Uri portal)
        {
            if (!Uri.TryCreate(portal, value ?? string.Empty, out Uri uri) || !string.Equals(uri.Scheme, portal.Scheme, StringComparison.OrdinalIgnoreCase) || !string.Equals(uri.Authority, portal.Authority, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("L'adresse du paquet de mise à jour n'est pas autorisée.");
            // Plain HTTP is allowed only for loopback addresses.
            if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) throw new InvalidOperationException("La mise à jour doit être téléchargée via HTTPS.");
            return uri;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, matching the form that ParseManifest stores.
        /// </summary>
        private static string HashFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var input = File.OpenRead(path))
                return string.Concat(sha.ComputeHash(input).Select(value => value.ToString("x2")));
        }

        /// <summary>
        /// Keeps only digits and dots, so "1.4.0-beta" becomes "1.4.0". A null value yields an
        /// empty string because "update" has no digits.
        /// </summary>
        private static string SafeVersion(string value)
        {
            return new string((value ?? "update").Where(character => char.IsDigit(character) || character == '.').ToArray());
        }

        private static string Quote(string value)
        {
            // Wraps the value in double quotes and escapes inner quotes with a backslash for the
            // command line.
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Deserialization target whose property names mirror the manifest's JSON keys. Absent keys
        /// stay null.
        /// </summary>
        private sealed class UpdateManifest
        {
            public string schema { get; set; }
            public string latestVersion { get; set; }
            public string minimumSupportedVersion { get; set; }
            public string downloadUrl { get; set; }
            public string sha256 { get; set; }
            public string installerUrl { get; set; }
            public string installerSha256 { get; set; }
            public string[] releaseNotes { get; set; }
            public string publishedAt { get; set; }
        }
    }
}
