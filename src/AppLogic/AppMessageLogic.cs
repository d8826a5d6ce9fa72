/*
 * Wraps an AppMessageData store around a caller-filled Props model. Save writes Props and returns
 * the store's result string. The two Read overloads fetch one message by id or all messages. On
 * failure the Read overloads log through Gbl.LogErrorHttp and return an empty model or empty list
 * rather than throwing.
 */
using LantaNia.AppModel;
namespace LantaNia.AppLogic
{
    class AppMessageLogic
    {
        AppData.AppMessageData Data = new AppData.AppMessageData();
        public AppModel.AppMessageModel Props = new AppModel.AppMessageModel();
        public AppMessageLogic()
        {
            Props = new AppMessageModel();
        }
        public async Task<string> Save()
        {
            string sw;
            try
            {
                sw = await Data.Save(Props);
            }
            catch (Exception x)
            {
                // The exception text is returned where the store's result would be, so the caller
                // gets a string either way and has to judge it by its content.
                sw = x.Message;
            }
            return sw;
        }
        public async Task<AppMessageModel> Read(long id)
        {
            AppMessageModel obj = new AppMessageModel();
            try
            {
                obj = await Data.Read(id);
            }
            catch (Exception x)
            {
                // The logged failure still returns the blank model created above, never null.
                Gbl.LogErrorHttp("AppMessageLogic.Read:" + x.Message);
            }
            return obj;
        }
        public async Task<List<AppMessageModel>> Read()
        {
            List<AppMessageModel> tbl = new List<AppMessageModel>();
            try
            {
                tbl = await Data.Read();
            }
            catch (Exception x)
            {
                Gbl.LogErrorHttp("AppMessageLogic.Read1:" + x.Message);
            }
            return tbl;
        }
    }
}
