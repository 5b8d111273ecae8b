/*
 * Reads a client's entity accounts: GetEntityList selects the accMaster rows for the given client
 * with AccType 5, sorts them by AccName and copies each into an mdlEntity. The caller must assign
 * the public _db context first, and any query failure is rethrown as AppException with the
 * original message appended.
 */
using System;
using System.Net.Http;
using CryptoDataModel;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cryptows.classes
{public class clsPortFolio
    {
        internal IEnumerable<mdlEntity> GetEntityList(int ClientNo)
        {
            List<mdlEntity> entList = new List<mdlEntity>();
            try {
               var entAcc =_db.accMaster.Where(s=> s.Client == ClientNo && s.AccType == 5)
                .OrderBy(s => s.AccName);
                foreach (accMaster acc in entAcc){
                   var entity = new mdlEntity(){
                       ID=acc.ID,
                       client = acc.Client,
                       accNo =acc.AccNo,
                       accName=acc.AccName
                   };
                   entList.Add(entity);
               }
            }  
            catch(Exception e){
                throw new AppException("Ent list failure " + e.Message);
            }
            return entList;       
        }

        /// <summary>
        /// The caller sets this before use; this class neither creates nor disposes it.
        /// </summary>
        public CryptoContext _db;
    }

    /// <summary>
    /// Plain result shape returned by GetEntityList, filled from accMaster's ID, Client, AccNo and
    /// AccName.
    /// </summary>
    public class mdlEntity {
        public int ID {set;get;}
        public int client {set;get;}
        public int accNo {set;get;}
        public string accName {set;get;}

    }
}
