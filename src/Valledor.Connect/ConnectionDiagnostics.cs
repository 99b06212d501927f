/*
 * Records one connection attempt for diagnostic display. Capture copies the status with its
 * message and probe details masked by SafeMessage, and keeps probes only if they were checked
 * during the attempt. RetainFailure chooses which attempt stays as the last failure. FormatAttempt
 * renders one attempt as text lines, and ExceptionCodes condenses the exception chain into type
 * and HRESULT codes.
 */
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using Valledor.Connect.Core;

namespace Valledor.Connect;

internal sealed record ConnectionAttemptDiagnostic(
    long Id,
    ConnectionOperation Operation,
    DateTimeOffset StartedUtc,
    DateTimeOffset FinishedUtc,
    ConnectionStatus Status,
    string? Error,
    string? ExceptionCodes,
    bool Cancelled)
{
    /// <summary>
    /// Any operation other than Disconnect and Probe, Connect included, gets the connection label.
    /// </summary>
    internal string Name =>
        Operation switch
        {
            ConnectionOperation.Disconnect => "Отключение",
            ConnectionOperation.Probe => "Проверка",
            _ => "Подключение"
        };
}

internal static class ConnectionDiagnostics
{
    private const int MaximumMessageLength = 2048;

    // The start timestamp ties the probe results of a status to the same attempt.
    internal static ConnectionAttemptDiagnostic Capture(long id, ConnectionOperation operation, DateTimeOffset startedUtc, DateTimeOffset finishedUtc, ConnectionStatus status, Exception? failure, bool cancelled = false)
    {
        // A null LastCheckedUtc, or a check made before startedUtc, drops every probe. For
        // example, a check two seconds before the start yields an empty list, so stale results are
        // never shown as this attempt's own.
        var probes = status.LastCheckedUtc is { } checkedUtc && checkedUtc >= startedUtc
            ? status.Probes.Select(probe => probe with { Detail = SafeMessage(probe.Detail) }).ToArray()
            : Array.Empty<ProbeResult>();
        var safe = status with { Message = SafeMessage(status.Message), Probes = Array.AsReadOnly(probes) };
        return new(id, operation, startedUtc, finishedUtc, safe, failure is null ? null : SafeMessage(failure.Message), failure is null ? null : ExceptionCodes(failure), cancelled);
    }

    internal static ConnectionAttemptDiagnostic? RetainFailure(ConnectionAttemptDiagnostic? previous, ConnectionAttemptDiagnostic attempt)
    {
        // The trace counts as current only when the status was checked at or after this attempt's
        // start, matching the rule Capture uses for probes.
        var hasCurrentTrace = attempt.Status.LastCheckedUtc is { } checkedUtc && checkedUtc >= attempt.StartedUtc;
        var terminalFaulted = attempt.Status.State == ConnectionState.Faulted || attempt.Status.State == ConnectionState.Unknown;
        // An uncancelled attempt replaces the kept failure if it has an error, or if it has a
        // current trace and ends Faulted or Unknown. A successful uncancelled Connect clears it to
        // null. Anything else, every cancelled attempt included, keeps previous.
        if (!attempt.Cancelled && (attempt.Error is not null || (hasCurrentTrace && terminalFaulted)))
            return attempt;
        if (!attempt.Cancelled && attempt.Operation == ConnectionOperation.Connect && attempt.Status.State == ConnectionState.Connected)
            return null;
        return previous;
    }

    internal static string FormatAttempt(string heading, ConnectionAttemptDiagnostic operation)
    {
        var builder = new StringBuilder();
        builder.AppendLine(heading + ": " + operation.Name + " (#" + operation.Id + ")");
        builder.AppendLine("Начало: " + operation.StartedUtc.ToLocalTime().ToString("O"));
        builder.AppendLine("Завершение: " + operation.FinishedUtc.ToLocalTime().ToString("O"));
        builder.AppendLine("Результат: " + (operation.Cancelled ? "Отменено пользователем" : operation.Error ?? operation.Status.Message));
        if (operation.ExceptionCodes is not null) builder.AppendLine("Коды ошибки: " + operation.ExceptionCodes);
        // Picks the first VALLEDOR stage code from the error text so the failing stage can be
        // shown even when probes are absent.
        var code = Regex.Match(operation.Error ?? "", "\\bVALLEDOR-(?:(?:TCP|TLS|RESPONSE)(?:-TIMEOUT)?|HOSTS-(?:READONLY|DENIED|BUSY|MISSING|UNSAFE|IO)|NRPT-[A-Z]{2,24}|DNS-[A-Z]{2,24}|RECOVERYTASK-(?:ACL|XML|EXISTING|REGISTER|VERIFY))\\b").Value;
        // Without a matching code, the stage names the address check if probes exist, or says that
        // no probe results came.
        builder.AppendLine("Этап: " + (code.Length > 0 ? code : operation.Status.Probes.Count > 0 ? "Проверка адресов VALLEDOR" : "Результаты проверки адресов не получены"));
        if (operation.Status.Probes.Count == 0)
        {
            // An empty probe list is stated outright so that it cannot be read as a passed check.
            builder.AppendLine("Результаты проверки адресов для этой попытки отсутствуют. Это не успешная проверка.\r\n");
        }
        else
            foreach (var probe in operation.Status.Probes)
                builder.AppendLine(probe.Host + ":" + probe.Port + "\r\n" + (probe.Success ? "Ответ получен" : "Ошибка") + ": " + probe.Detail + " (" + probe.Milliseconds + " мс)\r\n");
        return builder.ToString();
    }

    internal static string SafeMessage(string? message)
    {
        if (string.IsNullOrEmpty(message)) return "";
        // Hide PEM blocks first, so an assignment such as "ключ:" cannot take their header and leave
        // the body, then hashes and secret assignments; then limit the length.
        var masked = Regex.Replace(Regex.Replace(Regex.Replace(message, "-----BEGIN [^-]+-----[\\s\\S]*", "[скрыто]"), "\\b[0-9a-fA-F]{64}\\b", "[скрыто]"), "(?i)\\b(token|access[_ -]?key|ключ|password|пароль)[\"']?\\s*[:=]\\s*[\"']?[^\\s,;\"']+", "$1=[скрыто]");
        // Truncation runs after masking, so a cut cannot expose a secret. A 3000-character masked
        // text becomes its first 2048 characters plus an ellipsis, 2049 in all.
        return masked.Length > MaximumMessageLength ? masked[..MaximumMessageLength] + "…" : masked;
    }

    internal static string ExceptionCodes(Exception error)
    {
        var codes = new List<string>();
        // The loop walks at most four exceptions along InnerException, outermost first.
        for (Exception? current = error; current is not null && codes.Count < 4; current = current.InnerException)
        {
            // Characters outside the allowed set become "?", and the name is cut to 80 characters,
            // so only a bounded, restricted name enters the text.
            var type = Regex.Replace(current.GetType().Name, "[^A-Za-z0-9_.`+]", "?");
            if (type.Length > 80) type = type[..80];
            var code = type + " 0x" + current.HResult.ToString("X8");
            if (current is Win32Exception native) code += " Native=0x" + native.NativeErrorCode.ToString("X8");
            codes.Add(code);
        }
        // Transport codes are accepted only as one to four comma-separated values of the form 0x
        // plus eight uppercase hex digits. Four values of 10 characters plus 3 commas give the
        // 43-character limit.
        if (error.Data["VALLEDOR.TransportCodes"] is string transport && transport.Length <= 43 && Regex.IsMatch(transport, "\\A0x[0-9A-F]{8}(,0x[0-9A-F]{8}){0,3}\\z")) codes.Add("Transport=" + transport);
        if (error.Data["RecoveryTaskHResult"] is string recovery && Regex.IsMatch(recovery, "\\A0x[0-9A-F]{8}\\z")) codes.Add("RecoveryTask=" + recovery);
        return string.Join(" → ", codes);
    }
}
