/*
 * Stores, lists and clears rows of the Messages table through an SQLiteHelper connection. Save
 * looks the record up by its id, inserts it when absent and updates it otherwise, returning the
 * affected-row count or an exception message as text. The two Read overloads fetch one message by
 * id or all of them in id order, and CleanAll deletes every row.
 */
using LantaNia.AppModel;

namespace LantaNia.AppData
{
    internal class AppMessageData
    {
        private SQLiteHelper sqlite = new SQLiteHelper();

        public AppMessageData()
        {
        }

        // CREATE OR UPDATE
        public async Task<string> Save(AppMessageModel obj)
        {
            string resp;
            try
            {
                string sql = "SELECT * FROM Messages WHERE id=?;";
                int respond = 0;
                // The id is bound to the ? placeholder rather than joined into the SQL text.
                List<AppMessageModel> Lista = await sqlite.db.QueryAsync<AppMessageModel>(sql, obj.id);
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

        public async Task<AppMessageModel> Read(long id)
        {
            AppMessageModel obj = new AppMessageModel();
            try
            {
                string sqlText = "SELECT * FROM Messages WHERE id=?;";
                List<AppMessageModel> tbl = await sqlite.db.QueryAsync<AppMessageModel>(sqlText, id);
                // When no row matches, tbl[0] throws and the catch logs it, so callers get a new
                // empty model rather than null.
                obj = tbl[0];
            }
            catch (Exception exc)
            {
                Gbl.LogErrorHttp("AppMessageData.Read:" + exc.Message);
            }
            return obj;
        }

        public async Task<List<AppMessageModel>> Read()
        {
            List<AppMessageModel> tbl = new List<AppMessageModel>();
            try
            {
                string sqlText = $"SELECT * FROM Messages Order By id;";
                tbl = await sqlite.db.QueryAsync<AppMessageModel>(sqlText);
            }
            catch (Exception exc)
            {
                Gbl.LogErrorHttp("AppMessageData.Read1:" + exc.Message);
            }
            return tbl;
        }

        public async Task<string> CleanAll()
        {
            // Returns "OK..." on success and the exception text on failure, so callers compare
            // strings to tell the two apart.
            string resp = "OK...";
            try
            {
                string sqlText = "DELETE FROM Messages;";
                await sqlite.db.ExecuteAsync(sqlText);
            }
            catch (Exception exc)
            {
                resp = exc.Message;
            }
            return resp;
        }
    }
}
