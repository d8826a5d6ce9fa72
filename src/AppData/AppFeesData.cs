/*
 * Persists one fee-settings row in the Fees table through an SQLiteHelper connection. Save inserts
 * the record when no row with id '1' exists and updates it otherwise. It returns the affected-row
 * count, or the exception message, as text. Read returns the first row with four rate fields
 * divided by 100.
 */
using LantaNia.AppModel;

namespace LantaNia.AppData
{
    public class AppFeesData
    {
        private SQLiteHelper sqlite = new SQLiteHelper();

        public AppFeesData()
        {
        }

        // CREATE OR UPDATE
        public async Task<string> Save(AppFeesModel obj)
        {
            string resp;
            try
            {
                string sql = "SELECT * FROM Fees WHERE id='1';";
                int respond = 0;
                List<AppFeesModel> Lista = await sqlite.db.QueryAsync<AppFeesModel>(sql);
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

        public async Task<AppFeesModel> Read()
        {
            AppFeesModel obj = new AppFeesModel();
            try
            {
                string sqlText = "SELECT * FROM Fees LIMIT 1;";
                List<AppFeesModel> tbl = await sqlite.db.QueryAsync<AppFeesModel>(sqlText);
                // On an empty table tbl[0] throws; the error is logged and the blank model made
                // above is returned unscaled.
                obj = tbl[0];
                obj.FeeCompanyX100 /= 100;
                obj.FeeDiscountX100 /= 100;
                obj.FeeServiceTax /= 100;
                obj.FeeBankX100 /= 100;
            }
            catch (Exception exc)
            {
                Gbl.LogErrorHttp("AppFeesData.Read:" + exc.Message);
            }
            return obj;
        }
    }
}
