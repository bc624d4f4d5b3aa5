/*
 * Tests HttpUpdateGateway and UpdateCoordinator against an in-memory server. The server dictionary
 * maps absolute URIs to response factories, and Gateway hands the gateway a lookup into it plus a
 * 1024-byte body limit. Json builds a manifest whose sha256 is the digest of a chosen package.
 * Each test can therefore set the bytes a manifest promises apart from the bytes a download
 * returns, and so probe the hash, host, scheme, redirect and size rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using LanShareAssistant.Application.Updates;
using LanShareAssistant.Domain;
using LanShareAssistant.Infrastructure.Updates;
using Xunit;

namespace LanShareAssistant.Tests
{
    public sealed class UpdateGatewayTests
    {
        private const string Manifest = "https://updates.test/share/releases/latest.json";
        private static readonly byte[] Package = Encoding.UTF8.GetBytes("PK-package");
        /// <summary>
        /// A URI that was never registered makes the lookup throw KeyNotFoundException, so each
        /// test registers every URI the gateway will ask for.
        /// </summary>
        private readonly Dictionary<string, Func<UpdateHttpResponse>> server = new Dictionary<string, Func<UpdateHttpResponse>>();

        private HttpUpdateGateway Gateway()
        {
            // The 1024 limit is what the size test relies on, because its 2048-byte body goes over
            // it.
            return new HttpUpdateGateway(Manifest, uri => server[uri.AbsoluteUri](), 1024);
        }

        private static UpdateHttpResponse Ok(byte[] body)
        {
            // The content length is the real body length, and both the redirect location and the
            // last argument are null.
            return new UpdateHttpResponse(HttpStatusCode.OK, null, body.Length, new MemoryStream(body), null);
        }

        private static string Json(string version, string downloadUrl, byte[] package)
        {
            string hash;
            // Removing the dashes from BitConverter's output leaves 64 upper-case hex characters
            // for a SHA-256 digest.
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", string.Empty);
            return "{\"version\":\"" + version + "\",\"fileName\":\"lsa-" + version + ".zip\",\"downloadUrl\":\"" + downloadUrl + "\",\"sha256\":\"" + hash + "\",\"summary\":\"修复\"}";
        }

        [Fact]
        public void CheckFindsTheNewerReleaseAndDownloadKeepsOnlyAVerifiedPackage()
        {
            server[Manifest] = () => Ok(Encoding.UTF8.GetBytes(Json("9.1.0", "https://updates.test/share/releases/lsa-9.1.0.zip", Package)));
            server["https://updates.test/share/releases/lsa-9.1.0.zip"] = () => Ok(Package);
            // The current version 1.0.0 is below the manifest's 9.1.0, so an update is reported.
            UpdateCoordinator coordinator = new UpdateCoordinator(Gateway(), new Version(1, 0, 0));
            OperationResult<UpdateCheck> check = coordinator.Check();
            Assert.True(check.Succeeded, check.Message);
            Assert.True(check.Value.UpdateAvailable);

            string folder = Path.Combine(Path.GetTempPath(), "lsa-update-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            string saved = Path.Combine(folder, "lsa.zip");
            Assert.True(coordinator.Gateway.Download(check.Value.Release, saved).Succeeded);
            Assert.Equal(Package, File.ReadAllBytes(saved));

            // The manifest still carries the first package's hash, so the new body mismatches. The
            // failed download must leave no file behind, and the folder still holds only the first
            // package.
            server["https://updates.test/share/releases/lsa-9.1.0.zip"] = () => Ok(Encoding.UTF8.GetBytes("tampered"));
            string other = Path.Combine(folder, "other.zip");
            Assert.Equal("UPDATE_HASH_MISMATCH", coordinator.Gateway.Download(check.Value.Release, other).ErrorCode);
            Assert.False(File.Exists(other));
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void ManifestRulesRefuseForeignHostsPlainHttpAndBadHashes()
        {
            // Each manifest breaks one rule: a download on another host, then plain http, then a
            // hash with two non-hex characters prefixed, which makes it 66 characters long.
            server[Manifest] = () => Ok(Encoding.UTF8.GetBytes(Json("9.1.0", "https://evil.test/share/releases/x.zip", Package)));
            Assert.Equal("UPDATE_MANIFEST_INVALID", Gateway().FetchLatest().ErrorCode);
            server[Manifest] = () => Ok(Encoding.UTF8.GetBytes(Json("9.1.0", "http://updates.test/share/releases/x.zip", Package)));
            Assert.Equal("UPDATE_MANIFEST_INVALID", Gateway().FetchLatest().ErrorCode);
            server[Manifest] = () => Ok(Encoding.UTF8.GetBytes(Json("9.1.0", "https://updates.test/share/releases/x.zip", Package).Replace("\"sha256\":\"", "\"sha256\":\"zz")));
            Assert.Equal("UPDATE_MANIFEST_INVALID", Gateway().FetchLatest().ErrorCode);
            // This constructor overload refuses a manifest URL that is not https by throwing
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new HttpUpdateGateway("http://updates.test/share/releases/latest.json"));
        }

        [Fact]
        public void RedirectsOffTheReleaseFolderAndOversizedBodiesAreRefused()
        {
            // A 302 that points outside the release folder counts as a failed check rather than a
            // redirect to follow.
            server[Manifest] = () => new UpdateHttpResponse(HttpStatusCode.Found, "https://updates.test/other/latest.json", 0, null, null);
            Assert.Equal("UPDATE_CHECK_FAILED", Gateway().FetchLatest().ErrorCode);
            // The manifest is small and valid, so fetching it succeeds. The hash matches the 2048
            // zero bytes, so it is the 1024-byte limit, not the hash, that fails the download.
            server[Manifest] = () => Ok(Encoding.UTF8.GetBytes(Json("9.1.0", "https://updates.test/share/releases/big.zip", new byte[2048])));
            server["https://updates.test/share/releases/big.zip"] = () => Ok(new byte[2048]);
            HttpUpdateGateway gateway = Gateway();
            OperationResult<ReleaseManifest> manifest = gateway.FetchLatest();
            Assert.True(manifest.Succeeded);
            string folder = Path.Combine(Path.GetTempPath(), "lsa-update-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            Assert.Equal("UPDATE_DOWNLOAD_FAILED", gateway.Download(manifest.Value, Path.Combine(folder, "big.zip")).ErrorCode);
        }
    }
}
