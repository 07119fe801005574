/*
 * Checks that UserErrors.Describe shows server-supplied API messages as they are, gives a fixed
 * connection text for network failures, and falls back to the caller's text for any other
 * exception.
 */
using System.Net;
using ElroRen.App.Services;
using ElroRen.Core.Api;

namespace ElroRen.Tests.App;

public class UserErrorsTests
{
    [Fact]
    public void Api_messages_reach_the_user_and_technical_ones_are_replaced()
    {
        Assert.Equal("Неверный код", UserErrors.Describe(new ApiException(HttpStatusCode.BadRequest, "{\"message\":\"Неверный код\"}"), "x"));
        Assert.Equal("Нет связи с сервером. Проверьте интернет и попробуйте ещё раз",
            UserErrors.Describe(new ApiNetworkException(new HttpRequestException()), "x"));
        Assert.Equal("Не получилось", UserErrors.Describe(new InvalidOperationException("Sequence contains no elements"), "Не получилось"));
    }
}
