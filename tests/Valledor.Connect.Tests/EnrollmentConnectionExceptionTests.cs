using Xunit;

namespace Valledor.Connect.Tests;

public class EnrollmentConnectionExceptionTests
{
    [Theory]
    [InlineData(0, false, "VALLEDOR-TCP", "Не удалось установить соединение")]
    [InlineData(0, true, "VALLEDOR-TCP-TIMEOUT", "Время ожидания соединения")]
    [InlineData(1, false, "VALLEDOR-TLS", "Не удалось установить защищённое")]
    [InlineData(1, true, "VALLEDOR-TLS-TIMEOUT", "Время ожидания защищённого")]
    [InlineData(2, false, "VALLEDOR-RESPONSE", "Не удалось получить корректный ответ")]
    [InlineData(2, true, "VALLEDOR-RESPONSE-TIMEOUT", "Время ожидания ответа")]
    [InlineData(7, false, "VALLEDOR-RESPONSE", "Время ожидания ответа")]
    public void EachStageHasItsCodeAndMessage(int stage, bool timedOut, string code, string start)
    {
        var error = new EnrollmentConnectionException((EnrollmentStage)stage, timedOut);

        Assert.Equal(code, error.Code);
        Assert.StartsWith(start, error.Message);
        Assert.EndsWith(" [" + code + "]", error.Message);
        Assert.False(error.Data.Contains("VALLEDOR.TransportCodes"));
    }
}
