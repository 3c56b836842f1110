/*
 * Sends login bodies that the stub server refuses to Net.Call. For each refusal it checks that the
 * ApiError's Code and the text that Net.Message builds from it match the expected pair. The banned
 * case shows the reason appended after a fixed prefix.
 */
using System.Collections.Generic;
using Xunit;

// What Net.Call makes of the site API's refusals, and the text the login panel shows for them.
[Collection("stub")]
public class NetTests
{
    public NetTests(Stub stub) { }

    [Fact]
    public void LoginRefusalsCarryTheirCodeAndText()
    {
        // Each case holds the login, the password, the expected Code and the expected text, in
        // that order.
        var cases = new[] {
            new[] { "hound", "wrong", "bad_login", L.S("Kullanıcı adı / e-posta veya şifre hatalı.", "Wrong username / e-mail or password.") },
            new[] { "stray@example.com", "lost789", "banned", L.S("Hesabın yasaklı", "Your account is banned") + ": Cheating in ranked matches" } };
        foreach (string[] c in cases)
        {
            var body = new Dictionary<string, object> { { "login", c[0] }, { "password", c[1] }, { "totp", "" } };
            // Net.Call must throw rather than return; the last argument is passed as null in both
            // cases.
            ApiError e = Assert.Throws<ApiError>(() => Net.Call("POST", "/v1/launcher/login", body, null));
            Assert.Equal(c[2], e.Code);
            Assert.Equal(c[3], Net.Message(e));
        }
    }
}
