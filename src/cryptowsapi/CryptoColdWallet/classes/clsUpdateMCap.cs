/*
 * Refreshes market-cap data in two stages that GetValues runs in order. GetCryptoValues downloads
 * a JSON array from the CoinMarketUrl setting and inserts each element as a CryptoValueMCap row,
 * and only if at least one row was added does PublicValues rebuild a cached public snapshot. The
 * snapshot takes the first ten rows of the vwPublic view, attaches each one's latest 200 price
 * rows, and stores the whole list as JSON in the PublicTempData row with ID 1. Each stage opens
 * its own CryptoContext, and errors are rethrown as AppException.
 */
using System;
using System.Net.Http;
using CryptoDataModel;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cryptows.classes
{
    public class clsUpdateMCap
    {

        public void GetValues() { 
            if (GetCryptoValues(true)) 
                PublicValues();
        }
        
        private bool GetCryptoValues(bool UpdateHourly = true)
        {   
            int cnt=0;
            DateTime lastUpdated;

            using (CryptoContext _db = new CryptoContext())
            { 
                    try {
                        string coinMarketUrl = AppSettings.Configuration["CoinMarketUrl"];
                        using (var httpClient = new HttpClient()) {
                            // Result blocks the calling thread until the response has arrived, and
                            // the read of the body below waits the same way.
                            using (var response = httpClient.GetAsync(coinMarketUrl).Result)
                            {
                                using (var content = response.Content)
                                {
                                    // One timestamp, 14 hours ahead of the server's local time, is
                                    // put on every row of this download; a run at 10:00 stamps all
                                    // rows 00:00 of the next day.
                                    lastUpdated = DateTime.Now.AddHours(14);
                                    string result = content.ReadAsStringAsync().Result;
                                    if (result != null) {
                                        // JArray.Parse throws unless the body is a JSON array, and
                                        // the catch below turns that into AppException. An empty
                                        // array adds no rows, so the snapshot is not rebuilt.
                                        JArray items = JArray.Parse(result);
                                        foreach (JToken item in items)
                                        {
                                            CryptoValueMCap jsonData=JsonConvert.DeserializeObject<CryptoValueMCap>(item.ToString());
                                            jsonData.valueDate = lastUpdated;   
                                            _db.CryptoValueMCap.Add(jsonData);
                                            // Because each item is saved on its own, rows already
                                            // written stay in the table if a later element fails.
                                            _db.SaveChanges();
                                            cnt++;
                                        }
                                    }
                                }
                            }

                        }
                    }
                    catch(Exception e) {
                        throw new AppException(e.Message);
                    }
            }
            return cnt>0;
        }

        public void PublicValues()
        {
            using (CryptoContext _db = new CryptoContext())
            {   
                var resultscreen=new List<vwPublic>();
                try{
                    // No ordering is applied, so the ten rows are whatever the view returns first.
                    resultscreen = _db.vwPublic.Take(10).ToList();
                }
                catch(Exception e) {
                   throw new AppException("Crypto current values not found " + e.Message);
                }

               List<CryptoPublicScreen> wsResults =new List<CryptoPublicScreen>();
                foreach (vwPublic item in resultscreen) {
                    CryptoPublicScreen wsResult = new CryptoPublicScreen();
                    wsResult.mcap=item;
                    try {
                                // The newest 200 rows by last_updated are picked and then
                                // re-sorted oldest first. With 350 rows for a coin, the result is
                                // the 151st to the 350th oldest, in ascending order. Profit is
                                // fixed at 0 and the date is formatted as dd/MM/yyyy HH:mm.
                                wsResult.coinHistory= _db.CryptoValueMCap
                                .Where(l => l.id ==item.id)
                                .OrderByDescending(l => l.last_updated)
                                .Take(200)
                                .OrderBy(l => l.last_updated) 
                                .Select(o => new StatsByDate() {
                                    valueDate=o.valueDate.ToString("dd/MM/yyyy HH:mm"),currentValue =o.price_aud ,profit = 0 })
                                .ToList();
                    }
                    catch(Exception e) {
                        throw new AppException(e.Message);
                    }
                        wsResults.Add(wsResult);
                }

                if (wsResults !=null) {
                    try {
                            // Single requires exactly one row with ID 1. The new JSON replaces
                            // that row's previous content, and any failure is reported as a saving
                            // error.
                            var publicCache = _db.PublicTempData.Where(d=> d.ID == 1).Single();
                            publicCache.jsondata=JsonConvert.SerializeObject(wsResults);
                            _db.SaveChanges();
                    }
                    catch(Exception e) {
                        throw new AppException("saving json data error : " + e.Message);
                    }
            }
        }
    }
}
}
