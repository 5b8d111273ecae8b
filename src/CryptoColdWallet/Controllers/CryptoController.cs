/*
 * Exposes the wallet's HTTP API under api/Crypto. Each action builds a short-lived clsCrypto,
 * clsUpdateMCap or UserService and forwards the request to it, so the controller holds little
 * logic of its own. Callers identify themselves with a JWT string sent in the query or the request
 * body rather than in a header, and GetClientNo turns that string into a client number through
 * UserService. The token comes from authenticate, which signs it with the same AppSettings secret
 * that UserService checks, so a caller must log in before any per-client action. The injected
 * CryptoContext reaches clsCrypto only in the actions that set its _db field.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using Microsoft.AspNetCore.Mvc;
using CryptoDataModel;
using cryptows.classes;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using Microsoft.AspNetCore.Cors;
using System.Linq;
using Microsoft.Extensions.Primitives;


namespace cryptows.classes
{
    /// <summary>
    /// [controller] resolves to Crypto and [action] appends each method name, so for example
    /// CoinList answers GET api/Crypto/CoinList.
    /// </summary>
    [Route("api/[controller]")]
    [EnableCors("SiteCorsPolicy")]

    public class CryptoController : Controller
    {
        /// <summary>
        /// Request-scoped context from dependency injection; it is only passed on to clsCrypto and
        /// is never queried here.
        /// </summary>
        private readonly CryptoContext _db;
        /// <summary>
        /// Each action that needs a UserService assigns a new one here, so no user state carries
        /// between calls.
        /// </summary>
        private IUserService _userService;

        public CryptoController(CryptoContext db)
        {
            _db = db;
        }

        [HttpGet("[action]")]
        public IActionResult UpdateMcap()
        { 
            clsUpdateMCap wsMC = new clsUpdateMCap();
            // Runs the whole market-cap fetch and public snapshot refresh synchronously; failures
            // surface as AppException rather than as an error result.
            wsMC.GetValues();
            return Ok();
        }


        [HttpGet("[action]")]
        public IEnumerable<CryptoPublicScreen> PublicCryptoValues()
        {   
            clsCrypto wsCP = new clsCrypto();
            return wsCP.PublicValues();
        }

        [HttpGet("[action]")]
        public CryptoCoinView PublicCoinView(string coin)
        {   
            clsCrypto wsCP = new clsCrypto();
            return wsCP.PublicCoinView(coin);
        }



        [HttpGet("[action]")]
        public IEnumerable<vwCryptoValue> CryptoValues(string tokenstring)
        {                
            clsCrypto wsCP = new clsCrypto();
            // An invalid or expired token makes GetClientNo throw, while a token whose name claim
            // is not numeric yields client 0.
            return wsCP.CurrentValues(GetClientNo(tokenstring));
        }


        [HttpGet("[action]")]
        public mdlCryptStats CryptoStats(string tokenstring)
        {                
            clsCrypto wsCP = new clsCrypto();
            // Uses a fixed 14-day window, while CryptoStatsPeriod lets the caller choose the day
            // count.
            return wsCP.CryptoStats(GetClientNo(tokenstring),14);
        }

        [HttpGet("[action]")]
        public mdlCryptStats CryptoStatsPeriod(mdlStatsParam StatsParam)
        {                
            // StatsParam is bound from the query string because this is a GET, and NoDays is
            // passed through as given.
            clsCrypto wsCP = new clsCrypto(){_db=_db};
            return wsCP.CryptoStats(GetClientNo(StatsParam.tokenstring),StatsParam.NoDays);
        }
        
        
        [HttpGet("[action]")]
        public IEnumerable<CryptoType> CoinList()
        {                
            clsCrypto wsCP = new clsCrypto();
            return wsCP.CoinList();
        }

        [HttpPost("[action]")]
        public IActionResult AddCoin([FromBody]mdlCoinPurchase coin)
        {  
              // A missing token is rejected before any database work; the other fields of coin are
              // left for AddCoin to judge.
              if (string.IsNullOrEmpty(coin.tokenstring))
                return BadRequest("invalid data");

            // A false return from AddCoin becomes a 400, while an exception thrown inside it is
            // not caught here.
            clsCrypto wsCP = new clsCrypto(){_db=_db};
                // get client from token
                if (wsCP.AddCoin(GetClientNo(coin.tokenstring),coin))
                    return Ok();
                else
                    return BadRequest("save failed");
        }
        
        [HttpPost("[action]")]
        public IActionResult SellCoin([FromBody]mdlCoinSale coin)
        {  
              if (string.IsNullOrEmpty(coin.tokenstring))
                return BadRequest("invalid data");

            // Follows the same flow as AddCoin: token check, client lookup, then a 400 if SellCoin
            // reports failure.
            clsCrypto wsCP = new clsCrypto(){_db=_db};
                // get client from token
                if (wsCP.SellCoin(GetClientNo(coin.tokenstring),coin))
                    return Ok();
                else
                    return BadRequest("save failed");
        }

        /// <summary>
        /// Validates the token and reads the user id from its name claim. Validation failures throw
        /// out of this method, and a non-numeric id leaves TryParse at 0, so "abc" gives client 0.
        /// </summary>
        private int GetClientNo(string tokenstring){
            _userService = new UserService();
            string sClientNo= _userService.GetUserFromToken(tokenstring);
            int.TryParse(sClientNo,out int cliNo);
            return cliNo;
        }

        [HttpPost("[action]")]
        public  CryptoCoinView GetCoinView([FromBody]CryptoCoinViewParam _param)
        {   
            int cliNo=0;
            clsCrypto wsCP = new clsCrypto(){_db=_db};
            // no login as public view
            if (!string.IsNullOrEmpty(_param.tokenstring))
                // get client from token
                cliNo=GetClientNo(_param.tokenstring);
            // Without a token, cliNo stays 0 and CryptoCoinView is called with that value.
            return wsCP.CryptoCoinView(cliNo,_param.holdingid);

        }

        [HttpPost("[action]")]
        public IActionResult authenticate([FromBody]UserAuth userAuth)
        {
            string sToken=string.Empty;
            
            _userService = new UserService();
            
            AppSettings appsettings = new AppSettings();
            // Authenticate returns null for an unknown user, a wrong password, empty input or any
            // lookup error, and each of these becomes a 401 here.
            CryptoDataModel.User user = _userService.Authenticate(userAuth.username, userAuth.password);
            if (user == null)
                return Unauthorized();
        
                var tokenHandler = new JwtSecurityTokenHandler();
                var key = Encoding.ASCII.GetBytes(appsettings.Secret);
                // The token carries only the user id, as its name claim. It lasts seven days from
                // now in UTC and is signed with HMAC-SHA256 over the ASCII bytes of
                // AppSettings.Secret. UserService.TokenChecks rebuilds the same key, which is what
                // lets GetUserFromToken accept the token later.
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new Claim[]
                    {
                        new Claim(ClaimTypes.Name, user.Id.ToString()),
                    }),
                    Expires = DateTime.UtcNow.AddDays(7),
                    SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
                };
            try {
                var token = tokenHandler.CreateToken(tokenDescriptor);

                sToken = tokenHandler.WriteToken(token);
                // The client must keep tokenstring and send it back with later calls, since no
                // cookie or header is set.
                return Ok(new {
                    id = user.Id,
                    username = user.Username,
                    fullname=user.FirstName,
                    lastname=user.LastName,
                    tokenstring = sToken
                });
             }
                        catch(Exception e) {
                         // Token creation errors are rethrown as AppException rather than returned
                         // as a status code.
                         throw new AppException("User save not successfull: " + e.Message);
                    }

        }


        [HttpPost("[action]")]
        public IActionResult ValidateToken([FromBody]UserToken usertoken)
        {
                try
                {
                   _userService = new UserService();
                   // The returned id is discarded; only whether validation throws matters, so a
                   // bad signature or an expired token becomes an AppException instead of Ok.
                   _userService.GetUserFromToken(usertoken.tokenstring); 
                   return Ok();
                }
                catch(Exception e) {
                       throw new AppException("Token not valid : " + e.Message);
                }
        }


        [HttpPost("[action]")]
        public IActionResult Register([FromBody]UserDto userDto)
        {
            // map dto to entity
            var user = new User
            {
                Id = userDto.id,
                FirstName = userDto.firstName,
                LastName = userDto.lastName,
                Username = userDto.username,
                email = userDto.email
            };

            try
            {
                // save 
                _userService = new UserService();
                // Create hashes the password and rejects a username that is already taken. Only
                // its AppException becomes a 400 here, and other errors propagate.
                _userService.Create(user, userDto.password);
                return Ok();
            }
            catch (AppException e)
            {
                // return error message if there was an exception
                return BadRequest(e.Message);
            }
        }

        [HttpGet("[action]")]
         public UserDto GetById(string tokenstring)
        {
            _userService = new UserService();
            // The token's name claim gives the user number. The DTO copies only profile fields,
            // never the password hash or salt.
            int usernumber = _userService.GetUserNoFromToken(tokenstring);
            CryptoDataModel.User user = _userService.GetById(usernumber);
            UserDto dto = new UserDto();

             dto.id = user.Id;
             dto.firstName = user.FirstName;
             dto.lastName = user.LastName;
             dto.username = user.Username;
             dto.email = user.email;
            return dto;
        }



        [HttpPost("[action]")]
        public IActionResult UpdateProfile([FromBody]UserDto userDto){
            _userService = new UserService();
            // A caller may update only the profile whose id matches its own token, so a token for
            // user 7 with userDto.id 8 gets a 401. An invalid token throws from validation
            // instead.
            if (string.IsNullOrEmpty(userDto.tokenstring) || _userService.GetUserNoFromToken(userDto.tokenstring) != userDto.id)
                return Unauthorized();
               // UpdateUser returns false when the new username belongs to another user.
               if (_userService.UpdateUser(userDto))
                return Ok();
            else 
                return BadRequest("Update failed");

        }

    }
}
