/*
 * Entity classes for the stored tables, mapped by Entity Framework Core conventions. A property
 * named Id in any case is the key unless [Key] marks another, as recid does on sales and market
 * rows. Users keep a password hash and salt. Holdings and sales record quantities and prices. Each
 * market row records one coin's price and capitalisation at one time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CryptoDataModel
{
    public class User
    {
        public int Id {set;get;}
        public string FirstName {set;get;}
        public string LastName {set;get;}
        public string Username {set;get;}
        public string email {set;get;}
        public byte[] PasswordHash {set;get;}
        public byte[] PasswordSalt {set;get;}
    }

    public class accMaster
    {
        public int ID {set;get;}
        public int Client {set;get;}
        public int AccNo {set;get;}
        /// <summary>
        /// Accounts created by a client's first purchase get type 5 in the tests.
        /// </summary>
        public int AccType {set;get;}
        public int EntityNo {set;get;}
        public string AccName {set;get;}
        public string info {set;get;}
        public DateTime endgoaldate {set;get;}
        public decimal endgoal {set;get;}
        public decimal sold {set;get;}
        public decimal Investment {set;get;}
    }

    public class CryptoType
    {
        public string id {set;get;}
        public string name {set;get;}
        public string symbol {set;get;}
        public string image {set;get;}
    }

    public class CryptoHolding
    {
        public int ID {set;get;}
        public int CryptoID {set;get;}
        /// <summary>
        /// Links the holding to an accMaster.AccNo.
        /// </summary>
        public int AccNo {set;get;}
        /// <summary>
        /// Holds the CryptoType id of the coin bought.
        /// </summary>
        public string CointType {set;get;}
        public DateTime DatePurchased {set;get;}
        public decimal qnty {set;get;}
        public decimal Price {set;get;}
    }

    public class CryptoSales
    {
        [Key]
        public int recid {set;get;}
        /// <summary>
        /// The ID of the CryptoHolding sold from.
        /// </summary>
        public int holdingid {set;get;}
        public DateTime DateSold {set;get;}
        public decimal qnty {set;get;}
        public decimal Price {set;get;}
    }

    // one ticker of the coin-market service, as JsonConvert fills it
    public class CryptoValueMCap
    {
        [Key]
        public int recid {set;get;}
        public DateTime valueDate {set;get;}
        /// <summary>
        /// The coin's id, matching CryptoType.id; [Key] on recid keeps it from being the key.
        /// </summary>
        public string id {set;get;}
        public string name {set;get;}
        public string symbol {set;get;}
        public int rank {set;get;}
        public decimal price_aud {set;get;}
        public decimal market_cap_aud {set;get;}
        /// <summary>
        /// Unix seconds.
        /// </summary>
        public long last_updated {set;get;}
    }

    public class PublicTempData
    {
        public int ID {set;get;}
        /// <summary>
        /// JSON text that PublicCryptoValues answers from; the tests set it to [] to get an empty
        /// list.
        /// </summary>
        public string jsondata {set;get;}
    }
}
