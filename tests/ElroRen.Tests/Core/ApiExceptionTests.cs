/*
 * Pins how ApiException builds its Message from a status code and a response body. A JSON message
 * field wins; otherwise the code is named, with fixed texts for overload and server errors.
 */
using System.Net;
using ElroRen.Core.Api;

namespace ElroRen.Tests.Core;

public class ApiExceptionTests
{
    [Fact]
    public void Server_message_is_shown_to_the_user()
    {
        Assert.Equal("Неверный код", new ApiException(HttpStatusCode.BadRequest, "{\"message\":\" Неверный код \"}").Message);
        // An array message keeps only its strings, joined with "; ", so the number 5 is skipped.
        Assert.Equal("email занят; пароль короткий",
            new ApiException(HttpStatusCode.Conflict, "{\"message\":[\"email занят\",5,\"пароль короткий\"]}").Message);
        // A 400-character message is expected to be cut to exactly 300 characters.
        Assert.Equal(300, new ApiException(HttpStatusCode.BadRequest, $"{{\"message\":\"{new string('я', 400)}\"}}").Message.Length);
    }

    [Fact]
    public void Without_a_server_message_the_status_code_is_named()
    {
        // Empty text, HTML, a JSON array, a missing key, a blank string and a number all count as
        // no message.
        foreach (var body in new[] { "", "<html>502</html>", "[\"message\"]", "{\"error\":\"x\"}", "{\"message\":\"  \"}", "{\"message\":7}" })
            Assert.Equal("Запрос отклонён сервером (код 404).", new ApiException(HttpStatusCode.NotFound, body).Message);
    }

    [Fact]
    public void Overload_and_server_errors_get_friendly_texts_and_an_explicit_message_wins()
    {
        const string body = "{\"message\":\"internal\"}";
        // For 429 and 502 the body's message is ignored in favour of the fixed texts; only an
        // explicit third argument overrides, even with status OK.
        Assert.Equal(ApiException.TooManyRequestsText, new ApiException(HttpStatusCode.TooManyRequests, body).Message);
        Assert.Equal(ApiException.ServerUnavailableText, new ApiException(HttpStatusCode.BadGateway, body).Message);
        Assert.Equal("Пустой ответ сервера", new ApiException(HttpStatusCode.OK, "", "Пустой ответ сервера").Message);
    }
}
