/*
 * Integration tests of the account endpoints under api/Crypto, run against the real app and
 * database through the ApiTest helpers. Each test registers fresh users with random names, so runs
 * never collide over usernames. The tests check registration rules, login answers, token
 * acceptance and expiry, profile reads, and updates with their ownership and uniqueness checks.
 * They also call UserService directly.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Text;
using CryptoDataModel;
using cryptows.classes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace CryptoColdWallet.Tests
{
    public class AccountTests : ApiTest
    {
        public AccountTests(WebApplicationFactory<Program> factory) : base(factory) { }

        [Fact]
        public async Task Register_AcceptsNewUser_RefusesEmptyPasswordAndTakenUsername()
        {
            UserDto user = NewUserDto();
            Assert.Equal(HttpStatusCode.OK, (await Post("Register", user)).StatusCode);

            // Registering the same username a second time is refused; the body is the plain
            // message text, checked exactly.
            var taken = await Post("Register", user);
            Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
            Assert.Equal("Username " + user.username + " is already taken", await taken.Content.ReadAsStringAsync());

            UserDto noPassword = NewUserDto();
            // A fresh username with an empty password, so only the password can cause the refusal.
            noPassword.password = "";
            var refused = await Post("Register", noPassword);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("Password is required", await refused.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Authenticate_GivesToken_RefusesWrongPassword()
        {
            UserDto user = NewUserDto();
            await Post("Register", user);

            // The login answer has id, username, fullname, lastname and tokenstring; fullname
            // carries only the first name.
            var login = await Read(await Post("authenticate", new UserAuth { username = user.username, password = user.password }));
            Assert.Equal(user.username, (string)login["username"]);
            Assert.Equal("Ann", (string)login["fullname"]);
            Assert.Equal("Lee", (string)login["lastname"]);
            Assert.False(string.IsNullOrEmpty((string)login["tokenstring"]));

            // A wrong password gives 401, not 400.
            var wrong = await Post("authenticate", new UserAuth { username = user.username, password = "wrong" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        }

        [Fact]
        public async Task ValidateToken_AcceptsIssuedToken_RefusesExpiredOne()
        {
            var login = await LogIn();
            // The token just issued by authenticate must be accepted.
            var response = await Post("ValidateToken", new UserToken { tokenstring = (string)login["tokenstring"] });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            // a token issued eight days ago, past its seven days
            var key = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(new AppSettings().Secret));
            // new AppSettings() needs Configuration to be set already, which happened when
            // CreateClient started the host. The token is signed with the app's own Secret and
            // carries the user id as unique_name, so its past expiry alone should cause the
            // refusal.
            string expired = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: new[] { new Claim("unique_name", (string)login["id"]) },
                notBefore: DateTime.UtcNow.AddDays(-8), expires: DateTime.UtcNow.AddDays(-1), signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256)));
            // Only a non-success status is required; the exact code is not pinned.
            Assert.False((await Post("ValidateToken", new UserToken { tokenstring = expired })).IsSuccessStatusCode);
        }

        [Fact]
        public async Task GetById_GivesOwnProfile()
        {
            var login = await LogIn();
            // The token alone identifies the user; JWTs use URL-safe characters, so no escaping is
            // needed.
            var profile = await Get("GetById?tokenstring=" + login["tokenstring"]);
            Assert.Equal((int)login["id"], (int)profile["id"]);
            Assert.Equal(login["username"], profile["username"]);
            Assert.Equal("Ann", (string)profile["firstName"]);
            Assert.Equal("Lee", (string)profile["lastName"]);
            // NewUserDto builds the email from the username.
            Assert.Equal(login["username"] + "@example.org", (string)profile["email"]);
        }

        [Fact]
        public async Task UpdateProfile_StoresChange_RefusesOthersIdAndTakenUsername()
        {
            var login = await LogIn();
            // The user's own id and token, with new names and email.
            var change = new UserDto { id = (int)login["id"], firstName = "Anne", lastName = "Leigh", username = (string)login["username"], email = "anne@example.org", tokenstring = (string)login["tokenstring"] };
            Assert.Equal(HttpStatusCode.OK, (await Post("UpdateProfile", change)).StatusCode);

            // another user may not change the first one's profile, nor take the first one's username
            var other = await LogIn();
            change.tokenstring = (string)other["tokenstring"];
            change.firstName = "Other";
            // The other user's token with the first user's id is refused as unauthorised.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Post("UpdateProfile", change)).StatusCode);
            change.id = (int)other["id"];
            // With the other user's own id but the first user's username, the request is refused
            // as taken.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post("UpdateProfile", change)).StatusCode);

            // The first update stuck and neither refused request changed anything: "Other" was
            // never stored.
            var profile = await Get("GetById?tokenstring=" + login["tokenstring"]);
            Assert.Equal("Anne", (string)profile["firstName"]);
            Assert.Equal("Leigh", (string)profile["lastName"]);
            Assert.Equal("anne@example.org", (string)profile["email"]);
            Assert.Equal(other["username"], (await Get("GetById?tokenstring=" + other["tokenstring"]))["username"]);
        }

        [Fact]
        public async Task UserService_ListsUpdatesAndDeletesUsers()
        {
            var login = await LogIn();
            int id = (int)login["id"];
            string username = (string)login["username"];
            // Built without arguments, it works on the same database as the app, so the user
            // registered over HTTP is visible to it.
            var service = new UserService();
            Assert.Contains(service.GetAll(), u => u.Id == id);

            // without a password the old one stays; with one it is replaced
            service.Update(new User { Id = id, FirstName = "Bea", LastName = "Lee", Username = username, email = "bea@example.org" });
            Assert.Equal("Bea", service.GetById(id).FirstName);
            // "secret" is the password NewUserDto gave at registration.
            Assert.NotNull(service.Authenticate(username, "secret"));
            service.Update(new User { Id = id, FirstName = "Bea", LastName = "Lee", Username = username }, "changed");
            Assert.Null(service.Authenticate(username, "secret"));
            Assert.NotNull(service.Authenticate(username, "changed"));

            service.Delete(id);
            // After Delete, the user can no longer be found.
            Assert.Null(service.GetById(id));
        }
    }
}
