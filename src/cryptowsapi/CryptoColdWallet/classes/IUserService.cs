/*
 * Declares the user operations the controller relies on: credential checks, create, read, update
 * and delete on stored users, and two ways of reading the user id out of a signed token, as a
 * string or as an int. UserService implements it.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using CryptoDataModel;

namespace cryptows.classes
{
   public interface IUserService
    {
        CryptoDataModel.User Authenticate(string username, string password);
        IEnumerable<CryptoDataModel.User> GetAll();
        CryptoDataModel.User GetById(int id);
        CryptoDataModel.User Create(CryptoDataModel.User user, string password);
        void Update(CryptoDataModel.User user, string password = null);
        void Delete(int id);
        string GetUserFromToken(string sToken);
        int GetUserNoFromToken(string sToken);
        bool UpdateUser(CryptoDataModel.UserDto userDto);
    }
}
