using System.Text;
using System.Text.Json;

namespace Valledor.Connect.Core;

/// <summary>
/// Maps the approved hosts to their loopback addresses in one marked block of the hosts file. The
/// journal is written before the hosts file, so an interrupted session can always be recovered,
/// and every byte outside the block stays as it was.
/// </summary>
public sealed class HostsFileManager
{
    private sealed record Journal(int Version, string OwnerId, string Block);

    private const string MarkerPrefix = "# VALLEDOR Connect hosts v1 ";
    private const int MaximumHostsBytes = 4 * 1024 * 1024;
    private readonly string hostsPath;
    private readonly string stateDirectory;
    private readonly SemaphoreSlim gate = new(1);

    public HostsFileManager(string hostsPath, string stateDirectory)
    {
        this.hostsPath = Path.GetFullPath(hostsPath);
        this.stateDirectory = Path.GetFullPath(stateDirectory);
        JournalPath = Path.Combine(this.stateDirectory, "hosts-session.json");
    }

    public string OwnershipId { get; } = Guid.NewGuid().ToString("N");
    public string JournalPath { get; }
    public bool HasJournal => File.Exists(JournalPath);

    public HostsAccessResult CheckAccess()
    {
        FileAttributes? attributes = null;
        try
        {
            if (!File.Exists(hostsPath))
                return new(HostsAccessStatus.Missing, "[VALLEDOR-HOSTS-MISSING] Файл hosts не найден: " + hostsPath);
            attributes = File.GetAttributes(hostsPath);
            for (var current = hostsPath; current is not null; current = Path.GetDirectoryName(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    return new(HostsAccessStatus.UnsafePath,
                        "[VALLEDOR-HOSTS-UNSAFE] Путь к файлу hosts содержит символическую ссылку. Файл не изменяется.", attributes);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                return new(HostsAccessStatus.ReadOnly,
                    "[VALLEDOR-HOSTS-READONLY] Файл hosts доступен только для чтения. Снимите атрибут «Только чтение» или обратитесь к администратору.", attributes);
            // The same exclusive open that an edit takes, released at once.
            using (new FileStream(hostsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            return new(HostsAccessStatus.Ready, "Файл hosts доступен для изменения.", attributes);
        }
        catch (UnauthorizedAccessException error)
        {
            return new(HostsAccessStatus.AccessDenied,
                "[VALLEDOR-HOSTS-DENIED] Нет прав на изменение файла hosts. Запустите программу от имени администратора.",
                attributes, NativeCode(error));
        }
        catch (FileNotFoundException error)
        {
            return new(HostsAccessStatus.Missing, "[VALLEDOR-HOSTS-MISSING] Файл hosts не найден: " + hostsPath, attributes, NativeCode(error));
        }
        catch (IOException error) when (NativeCode(error) is 32 or 33)
        {
            return new(HostsAccessStatus.InUse,
                "[VALLEDOR-HOSTS-BUSY] Файл hosts занят другой программой (например, антивирусом). Повторите попытку позднее.",
                attributes, NativeCode(error));
        }
        catch (IOException error)
        {
            return new(HostsAccessStatus.Unavailable, "[VALLEDOR-HOSTS-IO] Не удалось открыть файл hosts: " + error.Message,
                attributes, NativeCode(error));
        }
    }

    public async Task ApplyAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (HasJournal) throw Conflict("Сначала завершите восстановление предыдущего подключения VALLEDOR.", "CONFLICT");
            using var file = OpenHosts(write: true);
            var bytes = ReadAll(file);
            if (NamesApprovedHost(bytes))
                throw Conflict("Файл hosts уже содержит адреса VALLEDOR. Удалите их или обратитесь к администратору.", "CONFLICT");
            var newline = Array.IndexOf(bytes, (byte)'\r') >= 0 ? "\r\n" : "\n";
            var block = new StringBuilder(bytes.Length == 0 || bytes[^1] == '\n' ? "" : newline);
            block.Append(MarkerPrefix).Append("begin ").Append(OwnershipId).Append(newline);
            foreach (var destination in Geo5Destinations.All)
                block.Append(destination.Loopback).Append(' ').Append(destination.Host).Append(newline);
            block.Append(MarkerPrefix).Append("end ").Append(OwnershipId).Append(newline);
            var journal = new Journal(1, OwnershipId, block.ToString());
            cancellationToken.ThrowIfCancellationRequested();
            // The journal exists before the hosts file changes, so recovery always knows the block.
            Directory.CreateDirectory(stateDirectory);
            using (var stream = ProtectedStateFile.CreateNew(JournalPath))
            {
                JsonSerializer.Serialize(stream, journal);
                stream.Flush(true);
            }
            Write(file, [.. bytes, .. Encoding.ASCII.GetBytes(journal.Block)]);
        }
        finally { gate.Release(); }
    }

    public async Task VerifyOwnershipAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var journal = HasJournal ? Load() : null;
            if (journal is null || journal.OwnerId != OwnershipId)
                throw Conflict("Записи hosts принадлежат другой сессии VALLEDOR или удалены.", "VERIFY");
            byte[] bytes;
            using (var file = OpenHosts(write: false)) bytes = ReadAll(file);
            if (Occurrences(bytes, Encoding.ASCII.GetBytes(journal.Block)).Count != 1)
                throw Conflict("Записи VALLEDOR в файле hosts изменены или удалены извне.", "VERIFY");
        }
        finally { gate.Release(); }
    }

    public async Task RecoverAsync(string? expectedOwnerId = null, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!HasJournal) return;
            var journal = Load();
            // Another owner's journal is left for that owner's own recovery.
            if (expectedOwnerId is not null && journal.OwnerId != expectedOwnerId) return;
            if (File.Exists(hostsPath))
            {
                using var file = OpenHosts(write: true);
                var bytes = ReadAll(file);
                var block = Encoding.ASCII.GetBytes(journal.Block);
                var found = Occurrences(bytes, block);
                if (found.Count == 1)
                    Write(file, [.. bytes.AsSpan(0, found[0]), .. bytes.AsSpan(found[0] + block.Length)]);
                else if (found.Count > 1 || Occurrences(bytes, Encoding.ASCII.GetBytes(MarkerPrefix + "begin " + journal.OwnerId)).Count != 0)
                    throw Conflict("Записи VALLEDOR в файле hosts изменены извне. Они сохранены вместе с журналом восстановления.", "RECOVERY");
            }
            File.Delete(JournalPath);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// An edit holds the file exclusively from its read to its write; a verify only reads.
    /// </summary>
    private FileStream OpenHosts(bool write)
    {
        if (write) CheckAccess().ThrowIfUnavailable();
        return write ? new FileStream(hostsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)
            : new FileStream(hostsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    private static byte[] ReadAll(FileStream file)
    {
        if (file.Length > MaximumHostsBytes) throw Conflict("Файл hosts превышает допустимый размер.", "IO");
        var bytes = new byte[file.Length];
        file.Position = 0;
        file.ReadExactly(bytes);
        return bytes;
    }

    private static void Write(FileStream file, byte[] bytes)
    {
        file.Position = 0;
        file.Write(bytes, 0, bytes.Length);
        file.SetLength(bytes.Length);
        file.Flush(true);
    }

    /// <summary>
    /// True when a line outside a VALLEDOR block maps any approved host name.
    /// </summary>
    private static bool NamesApprovedHost(byte[] bytes)
    {
        foreach (var line in Encoding.UTF8.GetString(bytes).Split('\n'))
        {
            var content = line.Split('#')[0];
            var names = content.Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries).Skip(1);
            if (names.Any(name => Geo5Destinations.All.Any(x => x.Host.Equals(name.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))))
                return true;
        }
        return false;
    }

    private static List<int> Occurrences(byte[] bytes, byte[] value)
    {
        var found = new List<int>();
        for (var index = bytes.AsSpan().IndexOf(value); index >= 0;)
        {
            found.Add(index);
            var next = bytes.AsSpan(index + 1).IndexOf(value);
            index = next < 0 ? -1 : index + 1 + next;
        }
        return found;
    }

    private Journal Load()
    {
        try
        {
            var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(JournalPath));
            if (journal is { Version: 1, OwnerId.Length: 32, Block.Length: > 0 }) return journal;
        }
        catch (JsonException) { }
        throw Conflict("Журнал восстановления hosts повреждён.", "STATE");
    }

    private static int NativeCode(Exception error) =>
        (uint)error.HResult >> 16 == 0x8007 ? error.HResult & 0xFFFF : error.HResult;

    private static IOException Conflict(string message, string code) => new("[VALLEDOR-HOSTS-" + code + "] " + message);
}
