/*
 * Writes trip-history rows with no lookup: a record whose id is zero or below is inserted and any
 * other is updated. The affected-row count, or the exception message (which is also logged), comes
 * back as text.
 */
using LantaNia.AppModel;

namespace LantaNia.AppData
{
    public class AppTripHistoryData
    {
        private SQLiteHelper sqlite = new SQLiteHelper();

        public AppTripHistoryData()
        {
        }

        public async Task<string> Save(AppTripHistoryModel obj)
        {
            string resp;
            try
            {
                int respond = 0;
                if (obj.id <= 0)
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
                Gbl.LogErrorHttp("AppTripHistoryData.Save:" + exc.Message);
            }
            return resp;
        }
    }
}
