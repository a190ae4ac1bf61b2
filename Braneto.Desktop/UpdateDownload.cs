using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>Progress posted straight through, with no SynchronizationContext in the way.</summary>
internal sealed class DirectProgress(Action<int> report) : IProgress<int> {
    /// <summary>
    /// Calls straight through on whichever thread reports, where Progress&lt;T&gt; would post to
    /// the captured context.
    /// </summary>
    public void Report(int value) => report(value);
}

/// <summary>Download failures in one place so callers don't have to guess which exception came out.</summary>
internal sealed class UpdateDownloadException(string message, Exception? inner = null) : IOException(message, inner);

/// <summary>
/// Fetches an update's package into a folder of its own, fresh for every attempt. Hashing happens while the bytes are
/// written, so the check never reads the file back, and the file is only ever given its real name once that hash is in
/// hand: a download cut off half way therefore leaves nothing at the name it would keep, and <see cref="IsIntact"/>
/// cannot be fooled by one it left behind.
/// </summary>
internal sealed class UpdateDownload(HttpClient http, string folder) {
    private const string PartSuffix = ".part";
    private const int BufferSize = 81920, Percent = 100;

    /// <summary>The folder under the temp folder that holds the downloaded package.</summary>
    public static string DefaultFolder => Path.Combine(Path.GetTempPath(), "Braneto-update");

    public static UpdateDownload Create() => new(new HttpClient { Timeout = Timeout }, DefaultFolder);

    public async Task<string> DownloadAsync(UpdatePackage package, IProgress<int> progress, CancellationToken cancel) {
        // Checked again here as well as in Package. A URL with no file name gives nothing to save
        // to.
        if (!UpdateCheck.IsAllowed(package.Url) || package.FileName.Length == 0)
            throw new UpdateDownloadException("The update's address isn't one Braneto downloads from.");

        // Each attempt starts from an empty folder, so nothing from an earlier run can be taken
        // for this one.
        Clear();
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, package.FileName), part = file + PartSuffix;
        try {
            using HttpResponseMessage response = await http
                    .GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, cancel)
                    .ConfigureAwait(false);
            // A non-success status throws HttpRequestException and is reported below like any
            // transport failure.
            response.EnsureSuccessStatusCode();

            byte[] hash = await SaveAsync(response.Content, part, progress, cancel).ConfigureAwait(false);
            if (!Matches(hash, package.Sha256)) {
                throw new UpdateDownloadException(
                        "The downloaded update isn't the one Braneto expected, so it wasn't kept. Try again later.");
            }

            // The final name appears only after the hash matched. Overwrite covers a file that
            // Clear could not remove.
            File.Move(part, file, overwrite: true);
            return file;
        } catch (HttpRequestException ex) {
            Delete(part);
            throw new UpdateDownloadException("Couldn't download the update: " + ex.Message, ex);
        } catch {
            Delete(part);
            throw;
        }
    }

    /// <summary>Decides from what is on disk rather than from the record that fetched it, so a pass killed mid-download is re-downloaded rather than run.</summary>
    public static bool IsIntact(string file, string sha256) {
        try {
            using FileStream stream = File.OpenRead(file);
            // Hashes the whole file on every call. Any file error counts as not intact.
            return Matches(SHA256.HashData(stream), sha256);
        } catch (Exception ex) when (Storage.IsFileError(ex)) {
            return false;
        }
    }

    /// <summary>Removes the folder and whatever an earlier attempt left in it.</summary>
    public void Clear() {
        try {
            // Deletion errors are ignored, and CreateDirectory then reuses whatever remains.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        } catch (Exception ex) when (Storage.IsFileError(ex)) {
        }
    }

    /// <summary>Hashes as it goes, so the package is not read twice just to check it.</summary>
    private static async Task<byte[]> SaveAsync(
            HttpContent content, string part, IProgress<int> progress, CancellationToken cancel) {
        long? total = content.Headers.ContentLength;
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        await using Stream input = await content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        await using FileStream output = new(
                part, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        byte[] buffer = new byte[BufferSize];
        long received = 0;
        int reported = -1;
        for (int read; (read = await input.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0;) {
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
            received += read;

            // 0 means the server didn't say how big it is, which is simply shown without a percentage.
            int percent = total is > 0 ? (int)Math.Min(Percent, received * Percent / total.Value) : 0;
            // Reports only when the whole percentage changes, so at most 101 reports, 0 through
            // 100. Min clamps a body longer than its Content-Length. With no length, only 0 is
            // ever reported.
            if (percent != reported) {
                reported = percent;
                progress.Report(percent);
            }
        }

        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Compared case-insensitively because ToHexString gives uppercase.
    /// </summary>
    private static bool Matches(byte[] hash, string sha256) =>
            Convert.ToHexString(hash).Equals(sha256, StringComparison.OrdinalIgnoreCase);

    private static void Delete(string file) {
        try {
            File.Delete(file);
        } catch (Exception ex) when (Storage.IsFileError(ex)) {
        }
    }

    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);
}
