/*
 * Manages users against CryptoContext, opening a fresh context in each method so nothing is shared
 * between calls. The plain password is not stored: CreatePasswordHash makes a random HMAC-SHA512
 * key, kept as the salt, together with the HMAC of the password, and VerifyPasswordHash recomputes
 * that HMAC with the stored key. Tokens issued by the controller's authenticate are read back
 * through TokenChecks, which checks the signature against the same AppSettings secret; the user id
 * then comes from the unique_name claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using CryptoDataModel;

namespace cryptows.classes
{
   public class UserService : IUserService
    {
        public CryptoDataModel.User Authenticate(string username, string password)
        {
            // Empty input returns null at once, without opening a database context.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    return null;
            try {
            using (var _db = new CryptoContext())
                {
                    // SingleOrDefault throws if two users share a username, and the catch below
                    // turns that, like any other error, into null.
                    var user = _db.Users.SingleOrDefault(x => x.Username == username);

                    // return null if user not found
                    if (user == null)
                        return null;

                    // check if password is correct
                    if (!VerifyPasswordHash(password, user.PasswordHash, user.PasswordSalt))
                        return null;

                    // authentication successful
                    return user;
                }
            }
            catch(Exception) {
                // Every failure, including stored hash or salt lengths that VerifyPasswordHash
                // rejects, reaches the caller as a failed login.
                return null;
            }


        }

        public IEnumerable<CryptoDataModel.User> GetAll()
        {
             // ToList loads the rows before the context is disposed at the end of the using.
             using (var _db = new CryptoContext())
                return _db.Users.ToList();
        }

        public CryptoDataModel.User GetById(int id)
        {
            // Find returns null for an unknown id.
            using (var _db = new CryptoContext())
                return _db.Users.Find(id);
        }

        public CryptoDataModel.User Create(CryptoDataModel.User user, string password)
        {

            // validation
            if (string.IsNullOrWhiteSpace(password))
                throw new AppException("Password is required");
            using (var _db = new CryptoContext())
            {

            // Uniqueness is checked before hashing, so a taken name fails without computing a
            // hash.
            if (_db.Users.Any(x => x.Username == user.Username))
                throw new AppException("Username " + user.Username + " is already taken");

            byte[] passwordHash, passwordSalt;
            CreatePasswordHash(password, out passwordHash, out passwordSalt);

            user.PasswordHash = passwordHash;
            user.PasswordSalt = passwordSalt;

                try {
                _db.Users.Add(user);
                _db.SaveChanges();
                }
                     catch(Exception e) {
                         // Save errors are wrapped so that Register's AppException handler can
                         // report them as a 400.
                         throw new AppException("User save not successfull: " + e.Message);
                }

                // The same user instance comes back with its hash and salt filled in, plus any key
                // the database assigned on save.
                return user;

            }
        }

        public void Update(CryptoDataModel.User userParam, string password = null)
        {
            using (var _db = new CryptoContext())
            {
                var user = _db.Users.Find(userParam.Id);

                if (user == null)
                    throw new AppException("User not found");

                // The taken-name query runs only when the name changes, so keeping one's own name
                // never counts as a clash.
                if (userParam.Username != user.Username)
                {
                    // username has changed so check if the new username is already taken
                    if (_db.Users.Any(x => x.Username == userParam.Username))
                        throw new AppException("Username " + userParam.Username + " is already taken");
                }

                // update user properties
                user.FirstName = userParam.FirstName;
                user.LastName = userParam.LastName;
                user.Username = userParam.Username;
                user.email = userParam.email;

                // update password if it was entered
                if (!string.IsNullOrWhiteSpace(password))
                {
                    // A blank or null password leaves the existing hash and salt untouched, while
                    // a new password gets a fresh salt.
                    byte[] passwordHash, passwordSalt;
                    CreatePasswordHash(password, out passwordHash, out passwordSalt);

                    user.PasswordHash = passwordHash;
                    user.PasswordSalt = passwordSalt;
                }

                _db.Users.Update(user);
                _db.SaveChanges();
            }
        }

        public string GetUserFromToken(string sToken) { 
            var handler = new JwtSecurityTokenHandler();
            handler.ValidateToken(sToken, TokenChecks(), out SecurityToken validToken);
            var JwtToken = validToken as JwtSecurityToken;
            // JwtSecurityTokenHandler writes ClaimTypes.Name under the short name unique_name, and
            // JwtSecurityToken.Claims keeps the short names, so the lookup uses that string.
            // ValidateToken throws on a bad signature or an expired token, and First throws if the
            // claim is absent.
            var UserID = JwtToken.Claims.First(claim => claim.Type ==  "unique_name").Value;
            return UserID;
        }

        public int GetUserNoFromToken(string sToken) { 
            var handler = new JwtSecurityTokenHandler();
            handler.ValidateToken(sToken, TokenChecks(), out SecurityToken validToken);
            var JwtToken = validToken as JwtSecurityToken;
            var UserID = JwtToken.Claims.First(claim => claim.Type ==  "unique_name").Value;
            // A non-numeric id leaves usernum at 0 rather than throwing.
            int.TryParse(UserID,out int usernum);
            return usernum;
        }

        // a token must carry the signature that authenticate gives it, and be unexpired
        private static TokenValidationParameters TokenChecks() => new TokenValidationParameters {
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(new AppSettings().Secret)),
            ValidateIssuer = false, ValidateAudience = false };



        /// <summary>
        /// Deleting an unknown id does nothing and reports nothing.
        /// </summary>
        public void Delete(int id)
        {
            using (var _db = new CryptoContext())
            {

            var user = _db.Users.Find(id);
            if (user != null) {
                _db.Users.Remove(user);
                _db.SaveChanges();
            }
             }
        }

        public bool UpdateUser(CryptoDataModel.UserDto userDto)
        {      
        bool retVal=true;  
            using (var _db = new CryptoContext())
            {  
                try
                {
                    var user = _db.Users.Where(s=>s.Id == userDto.id).SingleOrDefault();
                    // A username that belongs to a different id is the case reported as false,
                    // because the AppException thrown here is caught just below.
                    if (_db.Users.Any(x => x.Username == userDto.username && x.Id != userDto.id))
                        throw new AppException("Username " + userDto.username + " is already taken");
                    user.FirstName=userDto.firstName;
                    user.LastName=userDto.lastName;
                    user.Username=userDto.username;
                    user.email = userDto.email;
                    // No Update call is needed: this context loaded the user, so change tracking
                    // picks up the edited fields.
                    _db.SaveChanges();
                }
                catch(AppException) {
                    retVal=false;
                }
            } 
         return retVal;
        }

        private static void CreatePasswordHash(string password, out byte[] passwordHash, out byte[] passwordSalt)
        {
            if (password == null) throw new ArgumentNullException("password");
            if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Value cannot be empty or whitespace only string.", "password");

            using (var hmac = new System.Security.Cryptography.HMACSHA512())
            {
                // A parameterless HMACSHA512 generates a random 128-byte key, which becomes the
                // salt, and its hash is 64 bytes; these match the lengths VerifyPasswordHash
                // demands.
                passwordSalt = hmac.Key;
                passwordHash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
            }
        } 

        
        private static bool VerifyPasswordHash(string password, byte[] storedHash, byte[] storedSalt)
        {
            if (password == null) throw new ArgumentNullException("password");
            if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Value cannot be empty or whitespace only string.", "password");
            if (storedHash.Length != 64) throw new ArgumentException("Invalid length of password hash (64 bytes expected).", "passwordHash");
            if (storedSalt.Length != 128) throw new ArgumentException("Invalid length of password salt (128 bytes expected).", "passwordHash");

            using (var hmac = new System.Security.Cryptography.HMACSHA512(storedSalt))
            {
                var computedHash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
                // The loop stops at the first differing byte and returns false.
                for (int i = 0; i < computedHash.Length; i++)
                {
                    if (computedHash[i] != storedHash[i]) return false;
                }
            }

            return true;
        }
    }
}
