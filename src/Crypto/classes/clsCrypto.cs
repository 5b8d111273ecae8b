/*
 * Computes a client's crypto portfolio figures and records coin purchases and sales through an
 * Entity Framework context over holding, sale, account and coin-value tables. CurrentValues,
 * PublicValues, CryptoStats, PublicCoinView and CoinList each open their own short-lived context.
 * CryptoCoinView, AddCoin, SellCoin and the private helpers HoldingBelongsToClient and
 * CreatePortfolio use the public _db field instead, so it must be set before those are called.
 * Most query failures are rethrown as AppException carrying the original message. Profit is always
 * value minus purchase cost, and a percentage, stored as a fraction, is only computed when the
 * cost is above zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using CryptoDataModel;
using Newtonsoft.Json;

namespace cryptows.classes
{
    public class clsCrypto
    {
        /// <summary>
        /// Shared context for the methods that do not create their own; the methods that do declare
        /// a local variable of the same name, which hides this field inside their using blocks.
        /// </summary>
        public CryptoContext _db;
        //
        // Current values
        //
        public IEnumerable<vwCryptoValue> CurrentValues(int ClientNo)
        {
	        List<vwCryptoValue> _clist = new List<vwCryptoValue>();
	        
	        try
	        {
		        using (var _db = new CryptoContext())
		        {  
		            // Rows come back ordered by purchase date, so the returned list runs oldest
		            // holding first.
		            var _query = from s in _db.vwCryptoValue
			                     where s.Client == ClientNo
			                     orderby s.DatePurchased
                                 select s;
		            foreach(vwCryptoValue p in _query)
		            {
		                // Each view row is copied and extended with derived totals; for example
		                // qnty 2, Price 100 and latestvalue 150 give PurchaseValue 200 and
		                // CurrentValue 300. The list is typed as vwCryptoValue, so these extended
		                // rows are returned through that type.
		                mdlCryptoCurrentValue q = new mdlCryptoCurrentValue
		                {
		                    holdingid = p.holdingid,
		                    Code = p.Code,
		                    coinname = p.coinname,
		                    AccName = p.AccName,
		                    AccNo = p.AccNo,
		                    qnty = p.qnty,
		                    DatePurchased = p.DatePurchased,
		                    Price = p.Price,
		                    latestdate = p.latestdate,
		                    latestvalue = p.latestvalue,
		                    coinimage = p.coinimage,
		                    PurchaseValue = p.Price * p.qnty,
		                    CurrentValue = p.latestvalue * p.qnty

                        };
		                // Continuing the example, ProfitValue is 100 and ProfitPerc 0.5; a zero
		                // purchase value skips the division and leaves ProfitPerc at its default.
		                q.ProfitValue = q.CurrentValue - q.PurchaseValue;
		                if(q.PurchaseValue > 0)
		                {
		                    q.ProfitPerc = q.ProfitValue / q.PurchaseValue;
		                }
	                    _clist.Add(q);
		            }
                }
	        }
	        catch (Exception ex)
	        {
	            // A client with no rows gets an empty list, whereas any failure, including opening
	            // the context, surfaces as AppException.
	            throw new AppException("Crypto current values not found " + ex.Message);
	        }
	
	        return _clist;
        }
        
        // Cached values
        //
        public IEnumerable<CryptoPublicScreen> PublicValues()
        {


            List<CryptoPublicScreen> _clist = new List<CryptoPublicScreen>();
            try
            {
                using (var _db = new CryptoContext())
                {
                    // Single requires exactly one row with ID 1; none or more than one throws and
                    // is wrapped below.
                    var _row = _db.PublicTempData
                    .Where(d => d.ID == 1)
                    .Single();
    
                    
                    // The cached screen is stored as one JSON array in jsondata and is returned as
                    // deserialized, without further calculation.
                    _clist = JsonConvert.DeserializeObject<List<CryptoPublicScreen>>(_row.jsondata);

                }
            }
            catch (Exception ex)
            {
                throw new AppException("Crypto cashing not found " + ex.Message);
            }

            return _clist;
        }
            
        // Crypto Stats
        //
        public mdlCryptStats CryptoStats(int ClientNo, int NoDays)
        {
            // Client stats
            mdlCryptStats cs = new mdlCryptStats
            {
                totalValue = 0
            };
            
            
            //
            // Holding Stats
            //
	
	        using (var _db = new CryptoContext())
	        {  
	            decimal totalCoinValue;
	            try
	            {
    	            // Current market value of everything the client holds, summed as quantity
    	            // times latest price across all their rows.
    	            totalCoinValue = _db.vwCryptoValue
    	                            .Where(i => i.Client == ClientNo)
    	                            .Sum(i => i.qnty * i.latestvalue);
    	                
    	            cs.totalValue = totalCoinValue;
                } catch (Exception ex) {
                    throw new AppException(ex.Message);
                }
                try
                {
	                // Groups the client's rows by coin code and rounds each total to three places;
	                // for example BTC rows of 1 at 100 and 2 at 110, both now at 120, give qnty 3,
	                // purchasevalue 320, currentValue 360 and profit 40.
	                cs.coinStats  =
	                (from cl in _db.vwCryptoValue
	                    where cl.Client == ClientNo
		                group cl by cl.Code
		                    into cl
		                    select new StatsByCoin(){ code = cl.First().Code, 
		                                    qnty = cl.Sum(c => c.qnty),
		                                    purchasevalue = Math.Round(cl.Sum(c => c.qnty * c.Price), 3),
		                                    currentValue = Math.Round(cl.Sum(c => c.qnty * c.latestvalue), 3),
		                                    profit = Math.Round(cl.Sum(c => (c.qnty * c.latestvalue) - (c.qnty * c.Price)), 3)})                                               
		                                    .ToList();
                } catch (Exception ex) {
                    throw new AppException(ex.Message);
                }
	            try
	            {
	                // Keeps history rows newer than NoDays before now, grouped by the svaluedate
	                // text so each date gives one point; NoDays 30 covers the last thirty days.
	                cs.coinHistory  =
	                (from cl in _db.vwCryptoHistory
	                    where cl.Client == ClientNo &&
	                        cl.ValueDate > DateTime.Now.AddDays(NoDays * -1)
		                group cl by cl.svaluedate
		                    into cl
		                    select new StatsByDate(){ valueDate = cl.First().svaluedate,
                                        currentValue = cl.Sum(c => c.lastvalue), profit = cl.Sum(c => c.profit)}
                                        )     
		                                    .ToList();
                    
	            
                } catch (Exception ex) {
                    throw new AppException(ex.Message);
                }
    
                // GLOBAL
                //
                cs.cstats.hold_val = cs.totalValue;
                // This and the queries after it sit outside any try block, so their failures reach
                // the caller unwrapped.
                cs.cstats.hold_Purchased = _db.vwCryptoValue
                        .Where(i => i.Client == ClientNo)
                        .Sum(i => i.qnty * i.Price);
            
                // Unrealised profit on coins still held: current value minus what they cost.
                cs.cstats.hold_profit = cs.cstats.hold_val - cs.cstats.hold_Purchased;
                if(cs.cstats.hold_Purchased > 0)
                {
                    cs.cstats.hold_profitperc = cs.cstats.hold_profit / cs.cstats.hold_Purchased; 
                }
                // Sales and invested totals below are filtered by this single account number,
                // while the holding totals above cover every row for the client.
                int _accno = GetAccno(ClientNo, _db);
                
                // Pairs each sale with its holding and values the sold quantity twice, at the sale
                // price and at the holding's purchase price; selling 0.5 bought at 100 for 180
                // gives sold 90 and boughtfor 50.
                var d1 = _db.CryptoHolding
                      .Join(_db.CryptoSales,
                        t1 => t1.ID,
                        t2 => t2.holdingid,
                        (t1, t2) => new {t1, t2})
                      .Where(t => t.t1.AccNo == _accno &&
                                t.t2.qnty > 0)
                      .Select(t => new { sold = t.t2.qnty * t.t2.Price, boughtfor = t.t2.qnty * t.t1.Price});
                
                // d1 is a deferred query, so each of these two sums runs its own database query.
                cs.cstats.sold_val = d1.Select(t => t.sold).Sum();          
                cs.cstats.sold_Purchased = d1.Select(t => t.boughtfor).Sum();          
                cs.cstats.sold_profit = cs.cstats.sold_val - cs.cstats.sold_Purchased;          
                if(cs.cstats.sold_Purchased > 0)
                {
                    cs.cstats.sold_profitperc = cs.cstats.sold_profit / cs.cstats.sold_Purchased; 
                }

                // Total invested is every holding on the account at its purchase price, including
                // quantities later sold, and is the base for tot_profitperc.
                cs.cstats.tot_invested = _db.CryptoHolding
                        .Where(i => i.AccNo == _accno)
                        .Sum(i => i.qnty * i.Price);

                // Overall profit adds unrealised profit on held coins to realised profit on sales.
                cs.cstats.tot_profit = cs.cstats.hold_profit + cs.cstats.sold_profit;
                if(cs.cstats.tot_invested > 0)
                {
                    cs.cstats.tot_profitperc = cs.cstats.tot_profit / cs.cstats.tot_invested;
                }
	        }

	        return cs;
        }
        
        //
        // Get Account no for client stats
        //
        private int GetAccno(int ClientNo, CryptoContext db)
        {
            // With no ordering, a client with several accounts gets whichever row the database
            // returns first; a client with none gets 0.
            return db.accMaster
                    .Where(l => l.Client == ClientNo)
                    .Select(l => l.AccNo)
                    .FirstOrDefault();
        }
        
        //
        // CryptoCoinView
        //
        internal CryptoCoinView CryptoCoinView(int UserNo, int HoldingId)
        {
            // Purchase price of the holding, used as the cost base for every sale's profit below.
            decimal firstPrice = 0;
            string CoinType = string.Empty;
            CryptoCoinView view = new CryptoCoinView();

            try
            {
                // The ownership check comes before any data is read, so a missing or foreign
                // holding ends the call; the outer catch rewraps this AppException with the same
                // message.
                if(!HoldingBelongsToClient(UserNo, HoldingId))
                {
                    throw new AppException("Crypto holding not found");
                }

                // The holding's coin type is the id that links it to the market-cap tables.
                CoinType = _db.CryptoHolding
                            .Where(l => l.ID == HoldingId)
                            .Select(l => l.CointType).FirstOrDefault();
                            
                // Takes the most recently updated market-cap row for the coin, or null when the
                // coin has none.
                view.Mcap =   _db.vwCryptoValueMCap
                                    .OrderByDescending(cv => cv.last_updated)
                                    .Where(l => l.id == CoinType).FirstOrDefault();

                try
                {
	                // The coin's full price history, oldest first, with dates rendered as text and
	                // profit fixed at 0.
	                view.coinHistory  = _db.CryptoValueMCap
			                    .Where(l => l.id == CoinType)
			                    .OrderBy(l => l.last_updated)
		                        .Select(l => new StatsByDate(){ valueDate = l.valueDate.ToString("dd/MM/yyyy HH:mm"), 
		                        currentValue = l.price_aud, profit = 0})
                                .ToList();
                                
                } catch (Exception ex) {
                    throw new AppException(ex.Message);
                }
                try
                {
	                // Value history of this one holding, summed per date string.
	                view.coinPortFolioHistory  =
	                (from l in _db.vwCryptoHistory
	                    where l.Client == UserNo && l.id == HoldingId
		                group l by l.svaluedate
		                    into cl
		                    select new StatsByDate(){ valueDate = cl.First().svaluedate,
                                        currentValue = cl.Sum(c => c.lastvalue), profit = cl.Sum(c => c.profit)}
                                        )     
		                                    .ToList();
                    
                } catch (Exception ex) {
                    throw new AppException(ex.Message);
                }
                
                // The purchase is always the first transaction in the list, flagged with buysell
                // 1.
                transactionhistory _trans = _db.CryptoHolding
                            .Where(l => l.ID == HoldingId)
		                    .Select(cl => new transactionhistory(){ id = cl.ID, buysell = 1, 
		                            transdate = cl.DatePurchased.ToString("dd/MM/yyyy HH:mm"), 
                                    qnty = cl.qnty, price = cl.Price, profit = 0})
		                                    .FirstOrDefault();
		        view.transactions.Add(_trans);
		        firstPrice = _trans.price;
		
	            // Sales of the holding follow, flagged with buysell 0.
	            List<transactionhistory> _sales = _db.CryptoSales
                        .Where(l => l.holdingid == HoldingId)
		                .Select(cl => new transactionhistory(){ id = cl.recid, buysell = 0, 
		                        transdate = cl.DateSold.ToString("dd/MM/yyyy HH:mm"), 
                                qnty = cl.qnty, price = cl.Price, profit = 0})
		                     .ToList();
		                        
                foreach(var s in _sales)
                {
                    // Each sale's profit is measured against the purchase price; bought at 100 and
                    // 0.5 sold at 180 gives profit 40 and profitperc 0.8.
                    s.profit = (s.price - firstPrice) * s.qnty;
                    if(firstPrice > 0)
                    {
                        s.profitperc = (s.price - firstPrice) / firstPrice;
                    }
                    view.transactions.Add(s);
                }
            } catch (Exception ex) {
                throw new AppException(ex.Message);
            }
	        return view;
        }
        //
        // PublicCoinView
        //
        internal CryptoCoinView PublicCoinView(string coin)
        {
            // Needs no client, so only market data is filled in and no transactions or portfolio
            // history are added.
            CryptoCoinView view = new CryptoCoinView();

            try
            {
	            using (var _db = new CryptoContext())
	            {  
                    view.Mcap =   _db.vwCryptoValueMCap
                                        .OrderByDescending(cv => cv.last_updated)
                                        .Where(l => l.id == coin).FirstOrDefault();
                                        
	                // Limited to the current calendar month and year, so early in a month the
	                // history holds only a few days.
	                view.coinHistory  = _db.CryptoValueMCap
			                    .Where(l => l.id == coin && l.valueDate.Month == DateTime.Now.Month && l.valueDate.Year == DateTime.Now.Year)
			                    .OrderBy(l => l.last_updated)
		                        .Select(l => new StatsByDate(){ valueDate = l.valueDate.ToString("dd/MM/yyyy HH:mm"), 
		                        currentValue = l.price_aud, profit = 0})
                                .ToList();

                }
            } catch (Exception ex) {
                throw new AppException(ex.Message);
            }

	        return view;



        }

        // Get Coin list
        //
        public IEnumerable<CryptoType> CoinList()
        {
            List<CryptoType> _clist = new List<CryptoType>();
            using (var _db = new CryptoContext())
	        {  
                try
                {
                    // Coin types are returned sorted by name.
                    _clist = _db.CryptoType
                            .OrderBy(t => t.name)
                            .ToList();
                } catch (Exception ex) {
                    throw new AppException("Crypto types not found " + ex.Message);
                }
            }

            return _clist;
        }

        //
        // Add coin
        //
        public bool AddCoin(int ClientNo, mdlCoinPurchase purchase)
        {
            bool errs = false;
            
            //
            // Assign account no for client and create portfolio, if currency account doesnt exist already
            // 
            int _accno = 0;
            CryptoHolding _hold = new CryptoHolding();
            // The next CryptoID is the current maximum plus one; the nullable cast makes an empty
            // table start at 1.
            _hold.CryptoID = _db.CryptoHolding.Max(p => (int?)p.CryptoID) ?? 0;
            _hold.CryptoID++;
            
            // Projects to an anonymous object so that null clearly means the client has no account
            // yet.
            var _acc = _db.accMaster
                                    .Where(c => c.Client == ClientNo)
                                    .Select(c => new {c.AccNo})
                                    .FirstOrDefault();
            if(_acc != null)
            {
                _accno = _acc.AccNo;
            }
            else
            {
                // CreatePortfolio saves the new account straight away, so it exists even if the
                // purchase fails validation below.
                _accno = CreatePortfolio(ClientNo);
            }
           
            _hold.AccNo = _accno;
            
            // Each input is checked in turn and a failure only sets errs, so every field is still
            // examined and nothing is saved if any one fails.
            if(!string.IsNullOrEmpty(purchase.coin))
            {
                _hold.CointType = purchase.coin;
            }
            else
            {
                errs = true;
            }
            DateTime _date;
            // DateTime.TryParse reads the date text using the current culture's formats.
            if(DateTime.TryParse(purchase.pdate, out _date))
            {
                _hold.DatePurchased = _date;
            }
            else
            {
                errs = true;
            }
            decimal _val;
            // _val is reused for quantity and then price; each successful parse is copied out
            // before the next overwrites it.
            if(decimal.TryParse(purchase.qnt, out _val))
            {
                _hold.qnty = _val;
            }
            else
            {
                errs = true;
            }
            if(decimal.TryParse(purchase.price, out _val))
            {
                _hold.Price = _val;
            }
            else
            {
                errs = true;
            }
            if(!errs)
            {
                try
                {
                    _db.CryptoHolding.Add(_hold);
                    _db.SaveChanges();

                }
                catch(Exception ex)
                {
                    throw new AppException("User save not successfull: " + ex.Message);
                }
            }

                     
            // True means all four inputs parsed and the holding was saved; false means no holding
            // was written.
            return !errs;
            
        }
        //
        // Sell coin
        //
        internal bool SellCoin(int ClientNo, mdlCoinSale sale)
        {
            bool errs = false;
            
            CryptoSales _sale = new CryptoSales();
            _sale.holdingid = sale.holdingId;
            // An unowned holding only marks the sale invalid and returns false, rather than
            // throwing as CryptoCoinView does.
            if(!HoldingBelongsToClient(ClientNo, _sale.holdingid))
            {
                errs = true;
            }
            DateTime _date;
            if(DateTime.TryParse(sale.sdate, out _date))
            {
                _sale.DateSold = _date;
            }
            else
            {
                errs = true;
            }
            decimal _val;
            if(decimal.TryParse(sale.qnt, out _val))
            {
                _sale.qnty = _val;
            }
            else
            {
                errs = true;
            }
            if(decimal.TryParse(sale.price, out _val))
            {
                _sale.Price = _val;
            }
            else
            {
                errs = true;
            }
            if(!errs)
            {
                try
                {
                    _db.CryptoSales.Add(_sale);
                    _db.SaveChanges();

                }
                catch(Exception ex)
                {
                    throw new AppException("User save not successfull: " + ex.Message);
                }
            }

                     
            // True only when ownership and all three inputs passed and the sale row was saved.
            return !errs;
            
        }
        //
        // Check that a holding is held in one of the client's accounts
        //
        private bool HoldingBelongsToClient(int ClientNo, int HoldingId)
        {
            // False both when the holding does not exist and when its account belongs to another
            // client.
            return _db.CryptoHolding
                    .Where(h => h.ID == HoldingId)
                    .Any(h => _db.accMaster.Any(a => a.Client == ClientNo && a.AccNo == h.AccNo));
        }
        //
        // Create crypto portfolio for client
        //
        private int CreatePortfolio(int ClientNo)
        {
            int accno = 0;
	        try
	        {
                // The new account number is the current maximum plus one, starting at 1 for an
                // empty table, and is also used as EntityNo.
                accno = _db.accMaster.Max(p => (int?)p.AccNo) ?? 0;
    		    accno++;
    		    accMaster _acc = new accMaster
                {
                    Client = ClientNo,
                    AccNo = accno,
                    AccType = 5, 
                    AccName = "Crypto account",
                    EntityNo = accno,
                    endgoal = 0,
                    endgoaldate = DateTime.Now,
                    info = "",
                    sold = 0,
                    Investment = 1
                    
                };
                
    		    _db.accMaster.Add(_acc);
    		    // The account is committed here with its own SaveChanges, separately from the
    		    // holding that AddCoin saves later.
    		    _db.SaveChanges();
    		}
	        catch (Exception ex)
	        {
	            throw new AppException("Crypto current values not found " + ex.Message);
	        }
	
	        return accno;
        }

    }
}
