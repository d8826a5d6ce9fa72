/*
 * Reads and upserts rows of the Trips table, where a trip can be found by its numeric id or by its
 * idInDriver text. Save picks the lookup key from whichever is set, inserts or updates, and keeps
 * obj.autoid in step with the stored row.
 */
using LantaNia.AppModel;

namespace LantaNia.AppData
{
    public class AppTripData
    {
        private SQLiteHelper sqlite = new SQLiteHelper();

        public AppTripData()
        {
        }

        public async Task<AppTripModel> Read(string id)
        {
            AppTripModel trip = new AppTripModel();
            try
            {
                // One text value is bound to both placeholders, so a trip matches on either
                // column; the first match wins and a null id becomes an empty string.
                string sqlText = "SELECT * FROM Trips WHERE id=? OR idInDriver=?";
                List<AppTripModel> tbl = await sqlite.db.QueryAsync<AppTripModel>(sqlText, id ?? "", id ?? "");
                if (tbl.Count > 0)
                {
                    trip = tbl[0];
                }
            }
            catch (Exception exc)
            {
                Gbl.LogErrorHttp("AppTripData.Read:" + exc.Message);
            }
            return trip;
        }

        public async Task<string> Save(AppTripModel obj)
        {
            string resp;
            try
            {
                string sql = ""; ;
                object key;
                if (obj.id > 0)
                {
                    sql = "SELECT * FROM Trips WHERE id=?";
                    key = obj.id;
                }
                else
                {
                    sql = "SELECT * FROM Trips WHERE idInDriver=?";
                    key = obj.idInDriver ?? "";
                }
                int respond = 0;
                List<AppTripModel> Lista = await sqlite.db.QueryAsync<AppTripModel>(sql, key);
                if (Lista.Count <= 0)
                {
                    respond = await sqlite.db.InsertAsync(obj);
                    // The insert is followed by the same lookup to read back the autoid the row
                    // received; if that query finds nothing, Lista[0] throws into the catch.
                    Lista = await sqlite.db.QueryAsync<AppTripModel>(sql, key);
                    obj.autoid = Lista[0].autoid;
                }
                else
                {
                    obj.autoid = Lista[0].autoid;
                    respond = await sqlite.db.UpdateAsync(obj);
                }
                resp = respond.ToString();
            }
            catch (Exception exc)
            {
                resp = exc.Message;
                Gbl.LogErrorHttp("AppTripData.Save:" + exc.Message);
            }
            return resp;
        }
    }
}
