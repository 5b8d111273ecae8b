/*
 * Request and response shapes that the API exchanges as JSON, separate from the stored tables and
 * views. Requests carry the caller's token in tokenstring along with the action's arguments.
 * Purchase and sale dates and figures arrive as strings, so the server parses them. Answers
 * combine view rows with computed holding figures, totals per coin and overall, and value series
 * by date.
 */
using System.Collections.Generic;

namespace CryptoDataModel
{
    /// <summary>
    /// A holding row plus computed figures. In the tests, 3 held at a price of 100 with a latest
    /// value of 150 give 300, 450, 150 and 0.5.
    /// </summary>
    public class mdlCryptoCurrentValue : vwCryptoValue
    {
        public decimal PurchaseValue {set;get;}
        public decimal CurrentValue {set;get;}
        public decimal ProfitValue {set;get;}
        /// <summary>
        /// A fraction, not a percentage: a profit of 150 on 300 gives 0.5.
        /// </summary>
        public decimal ProfitPerc {set;get;}
    }

    public class CryptoPublicScreen
    {
        public vwPublic mcap {set;get;}
        public List<StatsByDate> coinHistory {set;get;}
    }

    public class mdlCryptStats
    {
        public decimal totalValue {set;get;}
        public List<StatsByCoin> coinStats {set;get;}
        public List<StatsByDate> coinHistory {set;get;}
        /// <summary>
        /// Starts as an empty totals object, so it serialises as zeros rather than null when
        /// nothing fills it.
        /// </summary>
        public mdlCryptTotals cstats {set;get;} = new mdlCryptTotals();
    }

    /// <summary>
    /// In the tests' case (4 bought at 100, 1 sold at 120, the coin now at 150), held is 450
    /// against 300, sold is 120 against 100, 400 is invested, and the total profit of 170 gives
    /// 0.425.
    /// </summary>
    public class mdlCryptTotals
    {
        public decimal hold_val {set;get;}
        public decimal hold_Purchased {set;get;}
        public decimal hold_profit {set;get;}
        public decimal hold_profitperc {set;get;}
        public decimal sold_val {set;get;}
        public decimal sold_Purchased {set;get;}
        public decimal sold_profit {set;get;}
        public decimal sold_profitperc {set;get;}
        public decimal tot_invested {set;get;}
        public decimal tot_profit {set;get;}
        public decimal tot_profitperc {set;get;}
    }

    public class StatsByCoin
    {
        public string code {set;get;}
        public decimal qnty {set;get;}
        public decimal purchasevalue {set;get;}
        public decimal currentValue {set;get;}
        public decimal profit {set;get;}
    }

    public class StatsByDate
    {
        /// <summary>
        /// A formatted date; the market test reads month and year from characters 3 to 9, as in a
        /// dd/MM/yyyy start.
        /// </summary>
        public string valueDate {set;get;}
        public decimal currentValue {set;get;}
        public decimal profit {set;get;}
    }

    public class CryptoCoinView
    {
        public vwCryptoValueMCap Mcap {set;get;}
        public List<StatsByDate> coinHistory {set;get;}
        public List<StatsByDate> coinPortFolioHistory {set;get;}
        public List<transactionhistory> transactions {set;get;} = new List<transactionhistory>();
    }

    public class transactionhistory
    {
        public int id {set;get;}
        /// <summary>
        /// 1 for a purchase, 0 for a sale, as the coin-view test expects.
        /// </summary>
        public int buysell {set;get;}
        public string transdate {set;get;}
        public decimal qnty {set;get;}
        public decimal price {set;get;}
        /// <summary>
        /// Filled on sale rows: selling 1 at 120 that was bought at 100 gives 20 and 0.2.
        /// </summary>
        public decimal profit {set;get;}
        public decimal profitperc {set;get;}
    }

    public class mdlCoinPurchase
    {
        public string tokenstring {set;get;}
        public string coin {set;get;}
        public string pdate {set;get;}
        public string qnt {set;get;}
        public string price {set;get;}
    }

    public class mdlCoinSale
    {
        public string tokenstring {set;get;}
        /// <summary>
        /// The CryptoHolding row to sell from; a sale from another client's holding is refused.
        /// </summary>
        public int holdingId {set;get;}
        public string sdate {set;get;}
        public string qnt {set;get;}
        public string price {set;get;}
    }

    public class mdlStatsParam
    {
        public string tokenstring {set;get;}
        public int NoDays {set;get;}
    }

    public class CryptoCoinViewParam
    {
        public string tokenstring {set;get;}
        public int holdingid {set;get;}
    }

    public class UserAuth
    {
        public string username {set;get;}
        public string password {set;get;}
    }

    public class UserToken
    {
        public string tokenstring {set;get;}
    }

    public class UserDto
    {
        public int id {set;get;}
        public string firstName {set;get;}
        public string lastName {set;get;}
        public string username {set;get;}
        public string email {set;get;}
        /// <summary>
        /// Used to register; the stored User keeps only a hash and salt.
        /// </summary>
        public string password {set;get;}
        public string tokenstring {set;get;}
    }
}
