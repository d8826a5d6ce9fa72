/*
 * Saves and lists cancellation-type rows of the TripCancelTypes table through an SQLiteHelper
 * connection. Save checks for an existing row with the record's Id and inserts or updates
 * accordingly, returning the affected-row count or the exception message as text. Read returns all
 * rows ordered by Name.
 */
using LantaNia.AppModel;

namespace LantaNia.AppData
{
    public class AppTripCancelTypeData
    {
        private SQLiteHelper sqlite = new SQLiteHelper();

        public AppTripCancelTypeData()
        {
        }

        // CREATE OR UPDATE
        public async Task<string> Save(AppTripCancelTypeModel obj)
        {
            string resp;
            try
            {
                string sql = "SELECT * FROM TripCancelTypes WHERE Id=?;";
                int respond = 0;
                List<AppTripCancelTypeModel> Lista = await sqlite.db.QueryAsync<AppTripCancelTypeModel>(sql, obj.Id);
                if (Lista.Count <= 0)
                {
                    respond = await sqlite.db.InsertAsync(obj);
                }
                else
                {
                    respond = await sqlite.db.UpdateAsync(obj);
                }
                resp = respond.ToString();
            }
            catch (Exception exc)
            {
                resp = exc.Message;
            }
            return resp;
        }

        public async Task<List<AppTripCancelTypeModel>> Read()
        {
            // Starts as an empty list, so a failed query, which is only logged, still gives
            // callers a list to iterate.
            List<AppTripCancelTypeModel> obj = new List<AppTripCancelTypeModel>();
            try
            {
                string sqlText = "SELECT * FROM TripCancelTypes Order By Name;";
                obj = await sqlite.db.QueryAsync<AppTripCancelTypeModel>(sqlText);
            }
            catch (Exception exc)
            {
                Gbl.LogErrorHttp("AppTripCancelTypeData.Read:" + exc.Message);
            }
            return obj;
        }
    }
}
