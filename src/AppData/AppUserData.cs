/*
 * Keeps the signed-in driver in step between a one-row local SQLite Users table, the shared
 * Gbl.User and server endpoints under Driver/. Each server call posts a form whose Token field
 * comes from Gbl.GetCurToken. Most of these calls catch their own exceptions, log them and return
 * false, an error text or nothing. IsLogged and Read load the local row. ReadFromServer and
 * GetActivationStatus pull server data into Gbl.User and persist it through Gbl.User_.Save. Save
 * keeps the local table at a single row, which the LIMIT 1 reads depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LantaNia.AppModel;
using LantaNia.AppServices;

namespace LantaNia.AppData
{
    public class AppUserData
    {
        /// <summary>
        /// A separate SQLiteHelper whose constructor opens the connection; if that open failed,
        /// sqlite.db is null and every query below throws into its catch.
        /// </summary>
        private SQLiteHelper sqlite = new SQLiteHelper();
        public AppUserData()
        {
        }
        /// <summary>
        /// Reports whether a usable driver is stored locally and, on success, loads it into
        /// Gbl.User; an empty table or any exception gives false with Gbl.User left as it was.
        /// </summary>
        public async Task<bool> IsLogged()
        {
            try
            {
                var strselect = "SELECT * FROM Users Limit 1;";
                List<AppUserModel> renglones = await sqlite.db.QueryAsync<AppUserModel>(strselect);
                if (renglones.Count > 0)
                {
                    // A stored row with Id 0 or less counts as logged out, and Gbl.User is
                    // replaced with a blank model rather than the stored row.
                    if (renglones[0].Id <= 0)
                    {
                        Gbl.User = new AppUserModel();
                        return false;
                    }

                    Gbl.User = renglones[0];
					// The server is chosen from the stored OfficeId only on this success path,
					// before true is returned.
					MauiProgram.SetServer(Gbl.User.OfficeId);
                    return true;
                }
                return false;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Posts the token to Driver/Test; false covers both a failed call, which is logged, and a
        /// reply without the success marker.
        /// </summary>
        public async Task<bool> ServerOk()
        {
            bool sw = false;
            try
            {
                var token = await Gbl.GetCurToken();
                var values = new Dictionary<string, string>
                        {
                            { "Token", token }
                        };
                var content = new FormUrlEncodedContent(values);
                string res = await HttpHelper.HttpPostRequest("Driver/Test", content);

                // This is a substring match, so any reply text containing 200OK anywhere counts as
                // success.
                if (res.Contains("200OK"))
                {
                    sw = true;
                }
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("AppUserData.ReadFromServer:" + ex.Message);
            }

            return sw;
        }
        /// <summary>
        /// Returns the server's raw reply text; when the post throws, the exception message is
        /// logged and returned in its place.
        /// </summary>
        public async Task<string> AskForActivation()
        {
            string res = "Fail...";
            try
            {
                var token = await Gbl.GetCurToken();
                var values = new Dictionary<string, string>
                        {
                            { "Token", token }
                        };
                var content = new FormUrlEncodedContent(values);

                res = await HttpHelper.HttpPostRequest("Driver/AskForActivation", content);
            }
            catch (Exception ex)
            {
                res = ex.Message;
                Gbl.LogErrorHttp("AppUserData.AskForActivation:" + ex.Message);
            }
            return res;
        }
        /// <summary>
        /// Refreshes only the activation flags of the current driver from the server and saves the
        /// driver locally; nothing is returned, and failures are only logged.
        /// </summary>
        public async Task GetActivationStatus()
        {
            try
            {
                AppUserModel User = new AppUserModel();
                var token = await Gbl.GetCurToken();
                var values = new Dictionary<string, string>
                        {
                            { "Token", token }
                        };
                var content = new FormUrlEncodedContent(values);
                User = Newtonsoft.Json.JsonConvert.DeserializeObject<AppUserModel>(await HttpHelper.HttpPostRequest("Driver/GetActivationStatus", content));
                // A reply that fails to parse or has Id 0 or less changes nothing. Only the four
                // fields below are copied, so the Id and every other field of Gbl.User stay as
                // they were.
                if (User != null && User.Id > 0)
                {
                    Gbl.User.IsActive = User.IsActive;
                    Gbl.User.IsTesting = User.IsTesting;
                    Gbl.User.IsDocsForReview = User.IsDocsForReview;
                    Gbl.User.DocsNotes = User.DocsNotes;
                    await Gbl.User_.Save(Gbl.User);
                }
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("AppUserData.ReadFromServer:" + ex.Message);
            }
        }
        /// <summary>
        /// Sends the whole model as JSON in the Driver field and returns the raw reply, or the
        /// exception message on failure. For a new driver the password set below stays on the
        /// caller's model even if the post fails.
        /// </summary>
        public async Task<string> SaveToServer(AppUserModel model)
        {
            string res = "";
            try
            {
                // A driver with no Id yet is sent with a random password of its own before
                // serializing, which changes the caller's model as well, so the token below carries
                // the same password.
                if (model.Id <= 0)
                {
                    // 16 random bytes become a 32-character uppercase hex string.
                    model.Password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                }
                var token = await Gbl.GetCurToken();
                string strJson = Newtonsoft.Json.JsonConvert.SerializeObject(model);
                var values = new Dictionary<string, string>
                        {
                            { "Token", token },
                            { "Driver", strJson }
                        };
                var content = new FormUrlEncodedContent(values);
                res = await HttpHelper.HttpPostRequest("Driver/SaveDriver", content);
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("AppUserData.SaveToServer:" + ex.Message);
                res = ex.Message;
            }
            return res;
        }
        /// <summary>
        /// Replaces Gbl.User with the server copy and saves it locally, but only when the parsed
        /// driver has a positive Id; otherwise Gbl.User is left untouched.
        /// </summary>
        public async Task ReadFromServer()
        {
            try
            {
                var token = await Gbl.GetCurToken();
                var values = new Dictionary<string, string>
                        {
                            { "Token", token }
                        };
                var content = new FormUrlEncodedContent(values);
                string str1 = await HttpHelper.HttpPostRequest("Driver/GetDriver", content);
                // The parsed object is cast to AppUserModel, so a result of another type throws
                // here and is logged.
                AppUserModel user = (AppUserModel)JsonHelper.GetObjectByPath(Gbl.User, str1, "Driver");
                if (user != null && user.Id > 0)
                {
                    Gbl.User = user;
                    await Gbl.User_.Save(user);
                }
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("AppUserData.ReadFromServer:" + ex.Message);
            }
        }

        /// <summary>
        /// Unlike ReadFromServer, the parsed result replaces Gbl.User with no Id check and is not
        /// saved locally; a null result leaves a blank model rather than null.
        /// </summary>
        public async Task ResetPwFromServer()
        {
            try
            {
                var token = await Gbl.GetCurToken();
                var values = new Dictionary<string, string>
                        {
                            { "Token", token }
                        };
                var content = new FormUrlEncodedContent(values);
                string str1 = await HttpHelper.HttpPostRequest("Driver/GetPwByEmail", content);
                Gbl.User = (AppUserModel)JsonHelper.GetObjectByPath(Gbl.User, str1, "Driver");

                if (Gbl.User == null)
                {
                    Gbl.User = new AppUserModel();
                }
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("AppUserData.ResetPwFromServer:" + ex.Message);
            }
        }

        /// <summary>
        /// Sends the Android ID from the secure settings along with the token and returns the
        /// reply. On error the message is returned but, unlike the other calls, not logged.
        /// </summary>
        public async Task<string> SetDeviceId()
        {
            string res = "";
            try
            {
                string DeviceId = "";
                DeviceId = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
                var token = await Gbl.GetCurToken();
                var values = new Dictionary<string, string>
                        {
                            { "Token", token },
                            { "DeviceId", DeviceId }
                        };
                var content = new FormUrlEncodedContent(values);
                string str1 = await HttpHelper.HttpPostRequest("Driver/SetDeviceId", content);
                res = str1;
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }
            return res;
        }
        /// <summary>
        /// Returns the first stored user or a blank model. An empty table makes renglones[0] throw;
        /// the catch logs that, and the blank model created at the start is returned.
        /// </summary>
        public async Task<AppUserModel> Read()
        {
            AppUserModel User = new AppUserModel();
            try
            {
                string strselect = "SELECT * FROM Users Limit 1;";
                List<AppUserModel> renglones = await sqlite.db.QueryAsync<AppUserModel>(strselect);
                User = renglones[0];
                if (User == null)
                {
                    User = new AppUserModel();
                }
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("AppUserData.Read:" + ex.Message);
            }
            return User;
        }
        /// <summary>
        /// Keeps at most one user row. Example: the table holds Id 3 and obj.Id is 7, so the lookup
        /// finds nothing, the DELETE removes Id 3 and the insert adds 7. The result is the row
        /// count as text, such as "1", or the exception message.
        /// </summary>
        public async Task<string> Save(AppUserModel obj)
        {
            string res;
            try
            {
                string strselect = "SELECT * FROM Users WHERE Id=?";
                int rows = 0;

                List<AppUserModel> renglones = await sqlite.db.QueryAsync<AppUserModel>(strselect, obj.Id);
                if (renglones.Count <= 0)
                {
                    // Clearing the table before the insert is what keeps it to one row, which
                    // IsLogged and Read rely on when they read with LIMIT 1.
                    rows = await sqlite.db.ExecuteAsync("DELETE FROM Users;");
                    rows = await sqlite.db.InsertAsync(obj);
                }
                else
                {
                    rows = await sqlite.db.UpdateAsync(obj);
                }
                res = rows.ToString();
            }
            catch (Exception ex)
            {
                Gbl.LogErrorHttp("AppUserData.Save:" + ex.Message);
                res = ex.Message;
            }
            return res;
        }

    }
}
