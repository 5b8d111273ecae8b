using System.Net;
using CryptoDataModel;
using cryptows.classes;
using Microsoft.AspNetCore.Mvc.Testing;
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

            var taken = await Post("Register", user);
            Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
            Assert.Equal("Username " + user.username + " is already taken", await taken.Content.ReadAsStringAsync());

            UserDto noPassword = NewUserDto();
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

            var login = await Read(await Post("authenticate", new UserAuth { username = user.username, password = user.password }));
            Assert.Equal(user.username, (string)login["username"]);
            Assert.Equal("Ann", (string)login["fullname"]);
            Assert.Equal("Lee", (string)login["lastname"]);
            Assert.False(string.IsNullOrEmpty((string)login["tokenstring"]));

            var wrong = await Post("authenticate", new UserAuth { username = user.username, password = "wrong" });
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        }

        [Fact]
        public async Task ValidateToken_AcceptsIssuedToken()
        {
            var login = await LogIn();
            var response = await Post("ValidateToken", new UserToken { tokenstring = (string)login["tokenstring"] });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        [Fact]
        public async Task GetById_GivesOwnProfile()
        {
            var login = await LogIn();
            var profile = await Get("GetById?tokenstring=" + login["tokenstring"]);
            Assert.Equal((int)login["id"], (int)profile["id"]);
            Assert.Equal(login["username"], profile["username"]);
            Assert.Equal("Ann", (string)profile["firstName"]);
            Assert.Equal("Lee", (string)profile["lastName"]);
            Assert.Equal(login["username"] + "@example.org", (string)profile["email"]);
        }

        [Fact]
        public async Task UpdateProfile_StoresChange()
        {
            var login = await LogIn();
            var change = new UserDto { id = (int)login["id"], firstName = "Anne", lastName = "Leigh", username = (string)login["username"], email = "anne@example.org" };
            Assert.Equal(HttpStatusCode.OK, (await Post("UpdateProfile", change)).StatusCode);

            var profile = await Get("GetById?tokenstring=" + login["tokenstring"]);
            Assert.Equal("Anne", (string)profile["firstName"]);
            Assert.Equal("Leigh", (string)profile["lastName"]);
            Assert.Equal("anne@example.org", (string)profile["email"]);
        }

        [Fact]
        public async Task UserService_ListsUpdatesAndDeletesUsers()
        {
            var login = await LogIn();
            int id = (int)login["id"];
            string username = (string)login["username"];
            var service = new UserService();
            Assert.Contains(service.GetAll(), u => u.Id == id);

            // without a password the old one stays; with one it is replaced
            service.Update(new User { Id = id, FirstName = "Bea", LastName = "Lee", Username = username, email = "bea@example.org" });
            Assert.Equal("Bea", service.GetById(id).FirstName);
            Assert.NotNull(service.Authenticate(username, "secret"));
            service.Update(new User { Id = id, FirstName = "Bea", LastName = "Lee", Username = username }, "changed");
            Assert.Null(service.Authenticate(username, "secret"));
            Assert.NotNull(service.Authenticate(username, "changed"));

            service.Delete(id);
            Assert.Null(service.GetById(id));
        }
    }
}
