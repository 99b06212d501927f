/*
 * Builds an exception for a failed enrollment connection from a stage and a timeout flag. The
 * message shows user text followed by the code in brackets. An optional transport error's codes
 * are kept in Data instead of the message.
 */
using System.ComponentModel;

namespace Valledor.Connect;

/// <summary>
/// Failure talking to the VALLEDOR enrollment server. The message is the Russian
/// user text with a stable error <see cref="Code"/> appended to it.
/// </summary>
internal sealed class EnrollmentConnectionException : IOException
{
    internal EnrollmentStage Stage { get; }
    internal bool TimedOut { get; }
    internal string Code { get; }

    /// <summary>
    /// The base message is computed by MessageFor before the body runs, so it and Code come from
    /// the same stage and timeout pair.
    /// </summary>
    internal EnrollmentConnectionException(EnrollmentStage stage, bool timedOut = false, Exception? transportError = null)
        : base(MessageFor(stage, timedOut))
    {
        Stage = stage;
        TimedOut = timedOut;
        Code = CodeFor(stage, timedOut);

        if (transportError is not null)
        {
            var codes = new List<string>(4);
            // Walks the InnerException chain outermost first, recording at most four codes.
            for (Exception? e = transportError; e is not null && codes.Count < 4; e = e.InnerException)
            {
                // The uint cast makes negative values print as eight hex digits, e.g. HResult
                // -2147467259 becomes 0x80004005.
                int code = e is Win32Exception win ? win.NativeErrorCode : e.HResult;
                codes.Add("0x" + ((uint)code).ToString("X8"));
            }
            // The codes are joined with commas, e.g. "0x80004005,0x0000274C", and the user message
            // stays unchanged.
            Data["VALLEDOR.TransportCodes"] = string.Join(",", codes);
        }
    }

    private static string CodeFor(EnrollmentStage stage, bool timedOut) =>
        "VALLEDOR-" + StageCode(stage) + (timedOut ? "-TIMEOUT" : "");

    /// <summary>
    /// Any stage other than Tcp or Tls maps to RESPONSE.
    /// </summary>
    private static string StageCode(EnrollmentStage stage) => stage switch
    {
        EnrollmentStage.Tcp => "TCP",
        EnrollmentStage.Tls => "TLS",
        _ => "RESPONSE",
    };

    private static string MessageFor(EnrollmentStage stage, bool timedOut)
    {
        // The last arm covers Response with a timeout, plus any other stage value whatever
        // timedOut is.
        string human = stage switch
        {
            EnrollmentStage.Tcp when timedOut => "Время ожидания соединения с сервером VALLEDOR истекло. Повторите попытку позднее.",
            EnrollmentStage.Tcp => "Не удалось установить соединение с сервером VALLEDOR. Повторите попытку или обратитесь в поддержку.",
            EnrollmentStage.Tls when timedOut => "Время ожидания защищённого соединения с сервером VALLEDOR истекло. Повторите попытку позднее.",
            EnrollmentStage.Tls => "Не удалось установить защищённое соединение с сервером VALLEDOR. Обратитесь в поддержку.",
            EnrollmentStage.Response when !timedOut => "Не удалось получить корректный ответ сервера VALLEDOR. Повторите попытку позднее или обратитесь в поддержку.",
            _ => "Время ожидания ответа сервера VALLEDOR истекло. Повторите попытку позднее.",
        };
        // Appends the same code as Code, e.g. "[VALLEDOR-TLS-TIMEOUT]".
        return human + " [" + CodeFor(stage, timedOut) + "]";
    }
}
