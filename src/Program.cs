/*
 * Unpacks a Brotli-compressed tar embedded as a manifest resource into a per-version temp folder,
 * runs the extracted MurkShell.exe with --setup followed by the caller's arguments, waits for it
 * and returns its exit code. Progress is appended to a log in the temp directory, and an exception
 * inside the try block returns 2.
 */
namespace Murk.Shell.Installer;

using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Formats.Tar;

/// <summary>
/// Stub-установщик. Держит внутри Brotli‑сжатый tar‑архив с приложением, распаковывает его
/// во временный каталог и запускает MurkShell с ключом --setup, передавая ей свои аргументы.
/// </summary>
static class Program
{
    private static int Main(string[] args)
    {
        string log = Path.Combine(Path.GetTempPath(), "murkwave-setup.log");
        void Say(string text) => File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss}  {text}\r\n");

        try
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            string stage = Path.Combine(Path.GetTempPath(), "MurkWaveSetup", version);
            Say($"MurkWave Setup {version}: распаковываем в {stage}");
            Unpack(stage);

            string shell = Path.Combine(stage, "MurkShell.exe");
            if (!File.Exists(shell))
            {
                throw new InvalidOperationException("В нагрузке нет MurkShell.exe");
            }

            var psi = new ProcessStartInfo(shell) { WorkingDirectory = stage, UseShellExecute = false };
            // --setup comes first so the caller's arguments follow it unchanged; ArgumentList
            // passes each entry as a separate argument.
            psi.ArgumentList.Add("--setup");
            foreach (string a in args)
            {
                psi.ArgumentList.Add(a);
            }

            using Process process = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить установку");
            process.WaitForExit();
            Say($"установка завершилась с кодом {process.ExitCode}");
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            Say("Ошибка: " + ex.Message);
            return 2;
        }
    }

    /// <summary>Распаковывает полезную нагрузку (Brotli‑сжатый tar) в каталог.</summary>
    private static void Unpack(string stage)
    {
        if (Directory.Exists(stage))
        {
            // Deleting first keeps leftover files from an earlier run of the same version out of
            // the fresh extraction.
            Directory.Delete(stage, true);
        }

        Directory.CreateDirectory(stage);

        using Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.tar.br")
            ?? throw new InvalidOperationException("В установщике нет полезной нагрузки");
        using var brotli = new BrotliStream(resource, CompressionMode.Decompress);
        // The final true lets extraction overwrite existing files.
        TarFile.ExtractToDirectory(brotli, stage, true);
    }
}
