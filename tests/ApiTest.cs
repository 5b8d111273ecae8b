/*
 * Base class for the integration tests. One WebApplicationFactory per test class starts the app in
 * memory, and each test instance gets an HttpClient to it. Post sends a JSON body, and Get reads a
 * JSON answer, both under api/Crypto. Read fails the test when the status isn't success.
 * NewUserDto and LogIn make fresh users, so tests share only the database.
 */
using System.Text;
using CryptoDataModel;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// the tests share one database: each makes its own users and coins, one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CryptoColdWallet.Tests
{
    public abstract class ApiTest : IClassFixture<WebApplicationFactory<Program>>
    {
        protected readonly HttpClient Client;

        protected ApiTest(WebApplicationFactory<Program> factory)
        {
            Client = factory.CreateClient();
        }

        protected Task<HttpResponseMessage> Post(string action, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return Client.PostAsync("api/Crypto/" + action, content);
        }

        protected static async Task<JToken> Read(HttpResponseMessage response)
        {
            // The response body becomes the failure message, showing the server's reason.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        protected async Task<JToken> Get(string actionAndQuery)
        {
            return await Read(await Client.GetAsync("api/Crypto/" + actionAndQuery));
        }

        protected static UserDto NewUserDto()
        {
            // The "N" format gives 32 hex digits with no dashes.
            string name = "user" + Guid.NewGuid().ToString("N");
            return new UserDto { firstName = "Ann", lastName = "Lee", username = name, email = name + "@example.org", password = "secret" };
        }

        // registers a new user and logs in: the authenticate answer
        protected async Task<JToken> LogIn()
        {
            UserDto user = NewUserDto();
            Assert.True((await Post("Register", user)).IsSuccessStatusCode);
            // The anonymous object serialises with the same property names as UserAuth.
            return await Read(await Post("authenticate", new { user.username, user.password }));
        }
    }
}
