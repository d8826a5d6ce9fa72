/*
 * Saves one trip-history record from Props through AppTripHistoryData. On failure it both returns
 * and remotely logs the exception message.
 */
using LantaNia.AppModel;
namespace LantaNia.AppLogic
{
    public class AppTripHistoryLogic
    {
        AppData.AppTripHistoryData Data = new AppData.AppTripHistoryData();
        public AppModel.AppTripHistoryModel Props = new AppModel.AppTripHistoryModel();
        public AppTripHistoryLogic()
        {
        }
        /// <summary>
        /// Replaces Props with a fresh model so the next Save does not carry over values from the
        /// previous record.
        /// </summary>
        public void Clear()
        {
            Props = new AppTripHistoryModel();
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
                // The exception text takes the place of the store's result, so callers see a
                // string in both cases.
                sw = x.Message;
                Gbl.LogErrorHttp("AppTripHistoryLogic.Save:"+x.Message);
            }
            return sw;
        }
    }
}
