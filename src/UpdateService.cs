/*
 * Fetches a JSON manifest and compares its version with the running assembly's version. If the
 * manifest version is newer and the user agrees, it downloads the installer to the temp folder,
 * checks its size and SHA-256 hash, starts it and shuts the application down. Any failure ends in
 * the catch below. That catch shows a warning, or stays quiet when silent is true.
 */
using System.Windows;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
namespace Rastro.Windows;

static class UpdateService
{
    private sealed record Manifest(string Version, string Url, string Sha256, long Size, string Notes);

    const string ManifestUrl = "https://updates.example/update/windows.json";

    public static async Task CheckAsync(Window owner, bool silent = false)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Rastro-Windows/0.16.2");
            var raw = await client.GetStringAsync(ManifestUrl);
            // Property names match without regard to case. A JSON null throws here and is reported
            // by the catch below.
            var manifest = JsonSerializer.Deserialize<Manifest>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("Manifesto inválido");
            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            // A manifest version that cannot be parsed is treated the same as having no newer
            // version.
            if (!Version.TryParse(manifest.Version, out var remote) || remote <= current)
            {
                if (!silent) MessageBox.Show(owner, "Você já está na versão mais recente.", "Rastro", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(owner, $"Rastro {manifest.Version} está disponível.\n\n{manifest.Notes}\n\nDeseja baixar e instalar agora?", "Atualização do Rastro", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            var destination = Path.Combine(Path.GetTempPath(), $"Rastro-{manifest.Version}-windows-setup.exe");
            await using (var source = await client.GetStreamAsync(manifest.Url))
            await using (var target = File.Create(destination)) await source.CopyToAsync(target);
            var file = new FileInfo(destination);
            // A manifest size of zero or less skips the length check, but the hash check below
            // always runs.
            if (manifest.Size > 0 && file.Length != manifest.Size) throw new InvalidDataException("Tamanho inesperado");
            string hash;
            // The hex digest is lowercased, and the comparison below ignores case anyway.
            await using (var downloaded = File.OpenRead(destination)) hash = Convert.ToHexString(await SHA256.HashDataAsync(downloaded)).ToLowerInvariant();
            if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Assinatura do arquivo inválida");
            // The shell opens the downloaded file, and the application shuts down right after the
            // file is started.
            Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            if (!silent) MessageBox.Show(owner, "Não foi possível verificar atualizações.\n\n" + exception.Message, "Rastro", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
