/*
 * Row shapes for database views. They are marked keyless, so Entity Framework Core can query them
 * but never tracks or saves them. vwCryptoValue joins a holding with its coin, its account and the
 * coin's latest market value. The other views give value history by date, market rows and the
 * public coin list.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace CryptoDataModel
{
    [Keyless]
    public class vwCryptoValue
    {
        public int Client {set;get;}
        public int holdingid {set;get;}
        public int AccNo {set;get;}
        public string Code {set;get;}
        public string coinname {set;get;}
        public string AccName {set;get;}
        public string coinimage {set;get;}
        public decimal qnty {set;get;}
        public decimal Price {set;get;}
        /// <summary>
        /// Latest price of one unit; a holding's value is this times qnty.
        /// </summary>
        public decimal latestvalue {set;get;}
        public DateTime DatePurchased {set;get;}
        /// <summary>
        /// Nullable, so a row may come without a market date.
        /// </summary>
        public DateTime? latestdate {set;get;}
    }

    [Keyless]
    public class vwCryptoHistory
    {
        public int Client {set;get;}
        public int id {set;get;}
        public DateTime ValueDate {set;get;}
        /// <summary>
        /// ValueDate as text.
        /// </summary>
        public string svaluedate {set;get;}
        public decimal lastvalue {set;get;}
        public decimal profit {set;get;}
    }

    [Keyless]
    public class vwCryptoValueMCap
    {
        public string id {set;get;}
        public string name {set;get;}
        public string symbol {set;get;}
        public int rank {set;get;}
        public decimal price_aud {set;get;}
        public decimal market_cap_aud {set;get;}
        public long last_updated {set;get;}
        public DateTime valueDate {set;get;}
    }

    [Keyless]
    public class vwPublic
    {
        public string id {set;get;}
        public string name {set;get;}
        public string symbol {set;get;}
        public string image {set;get;}
        public int rank {set;get;}
        public decimal price_aud {set;get;}
        public decimal market_cap_aud {set;get;}
        public long last_updated {set;get;}
    }
}
