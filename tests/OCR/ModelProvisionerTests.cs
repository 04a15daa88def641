/*
 * Points ModelProvisioner at a handler that answers every request with a 1 KB body. The theory
 * checks that a wrong size, an unknown length or an HTTP error each yields the matching failure
 * detail. In every case only one request is made, and nothing is left in the updates or model
 * folders.
 */
using System.Net;
using PelreNix.Common;
using PelreNix.OCR.Provisioning;
using Serilog.Core;

namespace PelreNix.Tests.OCR;

[Collection("AppPaths")]
public class ModelProvisionerTests
{
    [Theory]
    [InlineData(HttpStatusCode.OK, true, "Download failed: The model package has an unexpected size.")]
    [InlineData(HttpStatusCode.OK, false, "Download failed: The model package download is incomplete.")]
    [InlineData(HttpStatusCode.NotFound, true, "Download failed: HTTP 404 while downloading models.")]
    public async Task A_wrong_package_is_refused_and_nothing_is_kept(HttpStatusCode status, bool sendLength, string detail)
    {
        using var appData = new TempAppData();
        // Every request gets a 1 KB body, its length sent or left unknown.
        var handler = new LocalHandler(_ =>
        {
            var content = new ByteArrayContent(new byte[1024]);
            // Clearing ContentLength makes the body's length unknown to the client.
            if (!sendLength)
                content.Headers.ContentLength = null;
            return new HttpResponseMessage(status) { Content = content };
        });
        using var http = new HttpClient(handler);
        using var provisioner = new ModelProvisioner(Logger.None, http);

        var result = await provisioner.EnsureAsync();

        Assert.Equal(ModelStatus.Fail(detail), result);
        // One request only: a failed download is not retried.
        Assert.Single(handler.Requests);
        // The updates folder is empty and the model folder was never created, so partial downloads
        // are removed.
        Assert.Empty(Directory.EnumerateFileSystemEntries(AppPaths.UpdatesDir));
        Assert.False(Directory.Exists(AppPaths.PaddleModelsDir));
    }
}
