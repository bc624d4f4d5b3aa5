/*
 * Checks for updates and downloads packages over HTTPS from one host, restricted to the
 * /share/releases/ path. FetchLatest reads a size-capped JSON manifest and validates it. Download
 * revalidates a manifest and streams the package into a uniquely named temporary file beside the
 * destination. It checks the file's SHA-256 and only then moves it into place. Both go through
 * ReadResource, which follows up to three redirects by hand and checks every hop against the host
 * of the manifest URL. The transport is a delegate whose response wrapper disposes the body and
 * the underlying response together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using LanShareAssistant.Application.Updates;
using LanShareAssistant.Contracts;
using LanShareAssistant.Domain;

namespace LanShareAssistant.Infrastructure.Updates
{
    /// <summary>
    /// Carries only what ReadResource needs from a response. Dispose closes the owner even if
    /// closing the body throws. A null body becomes Stream.Null, which reads as empty.
    /// </summary>
    internal sealed class UpdateHttpResponse : IDisposable
    {
        private readonly IDisposable owner;

        public HttpStatusCode Status { get; private set; }
        public string Location { get; private set; }
        public long ContentLength { get; private set; }
        public Stream Body { get; private set; }

        public UpdateHttpResponse(HttpStatusCode status, string location, long contentLength, Stream body, IDisposable owner)
        {
            Status = status;
            Location = location;
            ContentLength = contentLength;
            Body = body ?? Stream.Null;
            this.owner = owner;
        }

        public void Dispose()
        {
            try { Body.Dispose(); }
            finally { if (owner != null) owner.Dispose(); }
        }
    }

    public sealed class HttpUpdateGateway : IUpdateGateway
    {
        private const string ReleasePath = "/share/releases/";
        /// <summary>
        /// 64 KiB cap on the manifest body.
        /// </summary>
        private const int MaximumManifestBytes = 64 * 1024;
        /// <summary>
        /// Default package cap of 128 MiB; the internal constructor can pass a different one.
        /// </summary>
        private const int MaximumPackageBytes = 128 * 1024 * 1024;
        private readonly Uri manifestUri;
        /// <summary>
        /// Host of the manifest URL. Every later request, redirect target and manifest link must
        /// use this same host.
        /// </summary>
        private readonly string trustedHost;
        private readonly Func<Uri, UpdateHttpResponse> openResponse;
        private readonly int packageLimit;

        public HttpUpdateGateway(string manifestUrl) : this(manifestUrl, OpenResponse, MaximumPackageBytes) { }

        internal HttpUpdateGateway(string manifestUrl, Func<Uri, UpdateHttpResponse> transport, int maximumPackageBytes)
        {
            // The URL is checked against its own host, so in effect this enforces HTTPS, port 443,
            // no user info, query or fragment, and the release path.
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out manifestUri) || !IsTrustedReleaseUri(manifestUri, manifestUri.Host))
                throw new ArgumentException("更新清单必须位于受信任的 HTTPS 发布目录。", "manifestUrl");
            if (transport == null) throw new ArgumentNullException("transport");
            if (maximumPackageBytes <= 0) throw new ArgumentOutOfRangeException("maximumPackageBytes");
            trustedHost = manifestUri.Host;
            openResponse = transport;
            packageLimit = maximumPackageBytes;
        }

        public OperationResult<ReleaseManifest> FetchLatest()
        {
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    ReadResource(manifestUri, stream, MaximumManifestBytes);
                    byte[] raw = stream.GetBuffer();
                    // GetBuffer can be longer than the written data, so the length check keeps the
                    // BOM test inside real bytes. A leading UTF-8 byte order mark is skipped by
                    // starting the reader at offset 3.
                    stream.Position = stream.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF ? 3 : 0;
                    // Caps the deserialized object graph at 128 items.
                    DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 128 };
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ReleaseManifest), settings);
                    ReleaseManifest manifest = (ReleaseManifest)serializer.ReadObject(stream);
                    string validationError = ValidateManifest(manifest, trustedHost);
                    if (validationError != null) return OperationResult<ReleaseManifest>.Failure("UPDATE_MANIFEST_INVALID", validationError);
                    return OperationResult<ReleaseManifest>.Success(manifest);
                }
            }
            catch (Exception ex)
            {
                // Network errors, oversize bodies, rejected redirects and bad JSON all surface
                // here as UPDATE_CHECK_FAILED, carrying the exception message.
                return OperationResult<ReleaseManifest>.Failure("UPDATE_CHECK_FAILED", "无法获取更新信息：" + ex.Message);
            }
        }

        /// <summary>
        /// Revalidates the manifest, so one that did not come through FetchLatest still meets the
        /// same rules. The destination must be a valid .zip name in an existing directory.
        /// </summary>
        public OperationResult Download(ReleaseManifest release, string destinationPath)
        {
            string validationError = ValidateManifest(release, trustedHost);
            if (validationError != null) return OperationResult.Failure("UPDATE_MANIFEST_INVALID", validationError);
            if (String.IsNullOrWhiteSpace(destinationPath)) return OperationResult.Failure("UPDATE_DESTINATION_REQUIRED", "请选择更新包保存位置。");
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(destinationPath);
                // Names such as update.exe or CON.zip fail here.
                if (!IsZipFileName(Path.GetFileName(fullPath))) return OperationResult.Failure("UPDATE_DESTINATION_INVALID", "更新包只能保存为有效的 ZIP 文件。");
            }
            catch (Exception ex) { return OperationResult.Failure("UPDATE_DESTINATION_INVALID", ex.Message); }
            string directory = Path.GetDirectoryName(fullPath);
            if (String.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return OperationResult.Failure("UPDATE_DIRECTORY_MISSING", "更新包保存目录不存在。");
            // The random suffix combined with CreateNew means each call writes its own new
            // temporary file and never opens an existing one.
            string temp = fullPath + ".download-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // DownloadUrl already parsed as an absolute trusted URI in ValidateManifest,
                    // so this constructor gets a well-formed value.
                    ReadResource(new Uri(release.DownloadUrl), stream, packageLimit);
                    stream.Flush(true);
                }
                // On a mismatch, the finally block deletes the temporary file and the existing
                // destination is left untouched.
                if (!VerifySha256(temp, release.Sha256)) return OperationResult.Failure("UPDATE_HASH_MISMATCH", "更新包 SHA-256 校验失败，文件可能不完整或已被替换。");
                // After either move the temporary path no longer exists, so the cleanup below
                // finds nothing to delete.
                if (File.Exists(fullPath)) File.Replace(temp, fullPath, null);
                else File.Move(temp, fullPath);
                return OperationResult.Success();
            }
            catch (Exception ex) { return OperationResult.Failure("UPDATE_DOWNLOAD_FAILED", "更新包下载失败：" + ex.Message); }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the result already returned.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Copies one resource into destination and follows redirects itself, resolving relative
        /// Location values against the current URI. A fourth redirect throws, as does a missing or
        /// untrusted Location. A final status other than 200 throws, and so does a body over the
        /// limit, whether declared or actually read. Taking more than two minutes overall throws,
        /// and so does a body length that differs from Content-Length.
        /// </summary>
        private void ReadResource(Uri start, Stream destination, int limit)
        {
            Uri current = start;
            const int MaximumRedirects = 3;
            Stopwatch stopwatch = Stopwatch.StartNew();
            for (int redirect = 0; redirect <= MaximumRedirects; redirect++)
            {
                if (!IsTrustedReleaseUri(current, trustedHost)) throw new InvalidDataException("更新请求离开了受信任的 HTTPS 发布目录。");
                using (UpdateHttpResponse response = openResponse(current))
                {
                    int code = (int)response.Status;
                    if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308)
                    {
                        Uri target;
                        if (redirect == MaximumRedirects || String.IsNullOrWhiteSpace(response.Location) || !Uri.TryCreate(current, response.Location, out target) || !IsTrustedReleaseUri(target, trustedHost))
                            throw new InvalidDataException("更新重定向被拒绝。");
                        current = target;
                        continue;
                    }
                    if (response.Status != HttpStatusCode.OK) throw new InvalidDataException("更新服务器返回异常状态：" + code.ToString());
                    if (response.ContentLength > limit) throw new InvalidDataException("更新内容超过允许大小。");
                    byte[] buffer = new byte[81920];
                    int total = 0;
                    int read;
                    while ((read = response.Body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The clock covers all requests and reads since the call began and is
                        // checked after each read. A single stalled read is bounded by the
                        // transport's own timeouts instead.
                        if (stopwatch.Elapsed > TimeSpan.FromMinutes(2)) throw new TimeoutException("更新下载超过最长等待时间。");
                        // Written as read > limit - total so the sum cannot overflow. Example:
                        // limit 100, total 90, read 20 gives 20 > 10, which throws before anything
                        // is written.
                        if (read > limit - total) throw new InvalidDataException("更新内容超过允许大小。");
                        destination.Write(buffer, 0, read);
                        total += read;
                    }
                    // ContentLength is -1 when the server sends none, and then only the size limit
                    // applies.
                    if (response.ContentLength >= 0 && total != response.ContentLength) throw new InvalidDataException("更新内容不完整。");
                    return;
                }
            }
            throw new InvalidDataException("更新重定向次数过多。");
        }

        /// <summary>
        /// Default transport. Automatic redirects are off so ReadResource can vet each hop.
        /// Decompression is off so the limits and the hash see the bytes as sent.
        /// </summary>
        private static UpdateHttpResponse OpenResponse(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            // This limit is measured in kilobytes, so response headers are capped at 16 KiB.
            request.MaximumResponseHeadersLength = 16;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.UseDefaultCredentials = false;
            request.KeepAlive = false;
            request.UserAgent = "LanShareAssistant-Update/1.1";
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            // If building the wrapper fails, the response is disposed before the exception is
            // rethrown.
            try { return new UpdateHttpResponse(response.StatusCode, response.Headers[HttpResponseHeader.Location], response.ContentLength, response.GetResponseStream(), response); }
            catch { response.Dispose(); throw; }
        }

        internal static bool IsTrustedReleaseUri(Uri uri, string host)
        {
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Query) || !String.IsNullOrEmpty(uri.Fragment) || !uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)) return false;
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            if (!path.StartsWith(ReleasePath, StringComparison.Ordinal)) return false;
            string name = path.Substring(ReleasePath.Length);
            // The check runs on the decoded name, so an encoded slash (%2F) is caught as '/'. A
            // double-encoded one (%252F) is caught by '%'.
            return name.Length > 0 && name.Length <= 240 && name.IndexOfAny(new char[] { '/', '\\', '%', ':', '\0', '\r', '\n' }) < 0 && name != "." && name != "..";
        }

        /// <summary>
        /// Requires a bare file name of up to 200 characters, with no invalid characters, ending in
        /// .zip. The name must not begin with a device name followed by the end or a dot. Example:
        /// nul.zip and COM1.zip fail, while console.zip passes.
        /// </summary>
        internal static bool IsZipFileName(string name)
        {
            if (String.IsNullOrWhiteSpace(name) || name.Length > 200 || Path.GetFileName(name) != name || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return false;
            return !Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\.)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Returns the first problem as a message, or null when the manifest is valid. The order
        /// is: version, file name, download URL (trusted and ending .zip), optional notes URL
        /// ending .html, SHA-256 format, then length caps.
        /// </summary>
        internal static string ValidateManifest(ReleaseManifest manifest, string trustedHost)
        {
            if (manifest == null) return "更新清单为空。";
            Version parsed;
            if (!Version.TryParse(manifest.Version, out parsed)) return "版本号无效。";
            if (!IsZipFileName(manifest.FileName)) return "更新包文件名无效，必须为 ZIP 文件。";
            Uri download;
            if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out download) || !IsTrustedReleaseUri(download, trustedHost) || !Uri.UnescapeDataString(download.AbsolutePath).EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return "更新包地址不是受信任的 HTTPS 发布地址。";
            if (!String.IsNullOrWhiteSpace(manifest.ReleaseNotesUrl))
            {
                Uri notes;
                if (!Uri.TryCreate(manifest.ReleaseNotesUrl, UriKind.Absolute, out notes) || !IsTrustedReleaseUri(notes, trustedHost) || !notes.AbsolutePath.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) return "更新说明地址不是受信任的 HTTPS 发布地址。";
            }
            // \A and \z anchor the whole string, so a trailing newline is rejected.
            if (String.IsNullOrWhiteSpace(manifest.Sha256) || !Regex.IsMatch(manifest.Sha256, @"\A[a-fA-F0-9]{64}\z")) return "更新包 SHA-256 无效。";
            if ((manifest.Summary != null && manifest.Summary.Length > 2000) || (manifest.Version != null && manifest.Version.Length > 40)) return "更新说明或版本号过长。";
            return null;
        }

        /// <summary>
        /// Hashes the whole file and compares the hex digest case-insensitively. BitConverter
        /// produces dash-separated uppercase pairs, and the dashes are stripped first.
        /// </summary>
        internal static bool VerifySha256(string path, string expected)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", String.Empty);
                return actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
