/*
 * Holds app-wide static state and helpers: the signed-in user, fee parameters, trip cancel types
 * and price formatting. LoadFees and LoadTripCancelTypes fetch data from the server with a
 * date-based BCrypt token, save it through the local data classes and then read the stored copy
 * back into the static properties. Errors are reported by posting to the server through
 * LogErrorHttp, whose token comes from GetCurToken and EncryptString; the AES helpers share
 * CryptoKey. The remaining helpers check e-mail, numbers and connectivity, round prices and
 * shorten street names, mostly returning a fallback instead of throwing.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Plugin.Maui.Audio;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using LantaNia.AppData;
using LantaNia.AppLibs;
using LantaNia.AppServices;
using Microsoft.Maui.Devices.Sensors;
namespace LantaNia.AppModel
{
    public static class  Gbl
    {
        public static double PopupMaxWidth { get; set; } = 0;
        public static INotificationManagerService notificationManager { get; set; }
        public static AppUserModel User { get; set; } = new AppUserModel();
        public static AppUserData User_ { get; set; } = new AppUserData();
        public static List<AppTripCancelTypeModel> TripCancelTypes { get; set; } = new List<AppTripCancelTypeModel>();
        public static string StatusForStreet { get; set; } = "BUSY,ONROAD";
        public static string StatusForOff { get; set; } = "NONE,WAITING,REJECTED,BUSY";
        public static AppFeesModel FeeParams { get; set; } = new AppFeesModel();
        /// <summary>
        /// Both token builders use this fixed BCrypt salt, so the same day string always hashes to
        /// the same token.
        /// </summary>
        public static string AppTokenSalt { get; set; } = "$2a$09$REPLACEWITHYOURSALT000";
        /// <summary>
        /// LoadFees sets DecPre and FmtPrice together from FeeParams.FmtCents, keeping the decimal
        /// places and the price format in step.
        /// </summary>
        public static int DecPre { get; set; } = 2;
        public static string FmtKmMin  { get; set; } = "##0.0";
        public static string FmtPrice { get; set; } = "###,##0.#0";
        /// <summary>
        /// EncryptString and DecryptString both use the UTF-8 bytes of this string as the AES key,
        /// so its byte count must be a valid AES key size or setting Key throws.
        /// </summary>
        public static string CryptoKey = "CRYPTO_KEY_PLACEHOLDER_32_BYTES_";
        static AppFeesData FeesData = new AppFeesData();
        static AppTripCancelTypeData TripCancelTypeData = new AppTripCancelTypeData();
        public static async Task LoadFees()
        {
            try
            {
                // The server copy is saved locally first, and the local store is read afterwards
                // whether or not that fetch worked.
                bool sw = await HttpGetFees();
                FeeParams = await FeesData.Read();
                // When the fetch failed, the stored values are overridden with neutral ones:
                // factor 1, no discount and no holiday.
                if (!sw)
                {
                    FeeParams.FeeCompanyFactor = 1m;
                    FeeParams.FeeDiscountX100 = 0m;
                    FeeParams.HoliDayToday = false;
                }
                if (FeeParams.FmtCents)
                {
                    DecPre = 2;
                    FmtPrice = "###,##0.#0";
                }
                else
                {
                    DecPre = 0;
                    FmtPrice = "###,##0";
                }
                // This only awaits a task that does nothing.
                await Task.Run(() => true);
            }
            catch (Exception x)
            {
                LogErrorHttp("LoadFees:" + x.Message);
            }
        }
        /// <summary>
        /// This is async void, so callers cannot await it; every error is caught and logged here.
        /// </summary>
        public static async void LoadTripCancelTypes()
        {
            try
            {
                bool sw = await HttpGetTripCancelType();
                // The list is reloaded from the local store only when the fetch reports success,
                // so a failed fetch leaves the previous list in place.
                if (sw)
                {
                    TripCancelTypes = await TripCancelTypeData.Read();
                }
                await Task.Run(() => true);
            }
            catch (Exception x)
            {
                LogErrorHttp("LoadTripCancelTypes:" + x.Message);
            }
        }
        public static async void LogErrorFile(string Msg)
        {
            try
            {
                // Appends one line to LantaniaLog.txt in the app data directory and creates the
                // file if it does not exist. All errors are swallowed.
                string fileName = Path.Combine(FileSystem.Current.AppDataDirectory, "LantaniaLog.txt");

                using (FileStream outputStream = new FileStream(fileName, FileMode.Append))
                {
                    using (StreamWriter streamWriter = new StreamWriter(outputStream))
                    {
                        await streamWriter.WriteLineAsync(Msg);
                    }
                }
            }
            catch (Exception x)
            {
            }
        }
        /// <summary>
        /// Posts the message with the current user token to Driver/LogError. Failures are
        /// swallowed, so logging never throws back into the many catch blocks that call it.
        /// </summary>
        public static async void LogErrorHttp(string Msg)
        {
            try
            {
                // If GetCurToken fails it returns the exception text, and that text is sent as the
                // token.
                string tok = await GetCurToken();
                var contentPars = new FormUrlEncodedContent(
                                   new[]
                                   {
                                      new KeyValuePair<string, string>("Token", tok),
                                      new KeyValuePair<string, string>("Message",Msg),
                                   });
                string resp = await HttpHelper.HttpPostRequest("Driver/LogError", contentPars);
                await Task.Run(() => true);
            }
            catch (Exception x)
            {
            }
        }
        private static async Task<bool> HttpGetTripCancelType()
        {
            // Starts true, so an exception is logged but still reports success; only a non-numeric
            // save result for some item turns it false.
            bool sw = true;
            try
            {
                AppTripCancelTypeData typesD = new AppTripCancelTypeData();
                List<AppTripCancelTypeModel> types = new List<AppTripCancelTypeModel>();
                DateTime Ahora = DateTime.Now;
                // The token is built from the device's local calendar date and changes when the
                // local date changes.
                string token = "#LantaNia@" + Ahora.ToString("yyyy-MM-dd") + "#";
                token = BCrypt.Net.BCrypt.HashPassword(token, AppTokenSalt);
                var contentPars = new FormUrlEncodedContent(
                                   new[]
                                   {
                                      new KeyValuePair<string, string>("pToken", token)
                                   });
                string resp = await HttpHelper.HttpPostRequest("Types/GetTripCancelTypes", contentPars);
                // Each type read from the "Types" path of the JSON response is saved locally. A
                // save result counts as success only when it is numeric.
                types = (List<AppTripCancelTypeModel>)JsonHelper.GetObjectByPath(types, resp, "Types");
                foreach (AppTripCancelTypeModel item in types)
                {
                    string result = await typesD.Save(item);
                    if (!AppMod.IsNumeric(result))
                    {
                        sw = false;
                    }
                }
            }
            catch (Exception x)
            {
                LogErrorHttp("HttpGetTripCancelType:" + x.Message);
            }
            return sw;
        }
        private static async Task<bool> HttpGetFees()
        {
            // Starts false and becomes true only when the save of the "Params" object returns a
            // numeric result; any exception keeps it false.
            bool sw = false;
            try
            {
                AppFeesData parsD = new AppFeesData();
                AppFeesModel pars = new AppFeesModel();
                DateTime Ahora = DateTime.Now;
                string token = "#LantaNia@" + Ahora.ToString("yyyy-MM-dd") + "#";
                token = BCrypt.Net.BCrypt.HashPassword(token, AppTokenSalt);
                var contentPars = new FormUrlEncodedContent(
                                   new[]
                                   {
                                      new KeyValuePair<string, string>("pDriver", User.Id.ToString()),
                                      new KeyValuePair<string, string>("pToken", token)
                                   });
                string resp = await HttpHelper.HttpPostRequest("Fees/GetFeesParams", contentPars);
                pars = (AppFeesModel)JsonHelper.GetObjectByPath(pars, resp, "Params");
                string result = await parsD.Save(pars);
                if (AppMod.IsNumeric(result))
                {
                    sw = true;
                }
            }
            catch (Exception x)
            {
                LogErrorHttp("HttpGetFees:" + x.Message);
            }
            return sw;
        }
        public static string EncryptString(string plainInput)
        {
            byte[] EncryptedBytes;
            // The IV is fixed rather than random and must match the one DecryptString uses, or
            // decryption fails.
            byte[] IV = new byte[16];
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = System.Text.Encoding.UTF8.GetBytes(CryptoKey);
                aesAlg.IV = IV;
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainInput);
                        }
                        // The bytes are read only after the StreamWriter is disposed, because
                        // disposing it flushes the final padded block into msEncrypt.
                        EncryptedBytes = msEncrypt.ToArray();
                    }
                }
            }
            return Convert.ToBase64String(EncryptedBytes);
        }
        public static string DecryptString(string cipherText)
        {
            try
            {
                byte[] IV = new byte[16];
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = System.Text.Encoding.UTF8.GetBytes(CryptoKey);
                    aesAlg.IV = IV;
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    using (MemoryStream msDecrypt = new MemoryStream(cipherBytes))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                return srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Any failure, such as bad Base64, a wrong key or bad padding, returns the input
                // unchanged, so callers cannot tell ciphertext from a failed decrypt.
                return cipherText;
            }
        }
        public static async Task<string> GetCurToken()
        {
            try
            {
                // The user is reloaded from the local store only when an id is already set.
                // Otherwise the in-memory User, which may be blank, is used.
                if (User.Id > 0)
                {
                    User = await User_.Read();
                }
                // The plaintext is "email;password;day-of-year". The day number runs from 1 to
                // 366, so the encrypted token changes once a day.
                string pt = User.Email + ";" + User.Password + ";" + DateTime.Now.DayOfYear;
                return (EncryptString(pt));
            }
            catch (Exception x)
            {
                return (x.Message);
            }
        }
        public static bool IsValidEmail(string email)
        {
            bool sw = false;
            try
            {
                // A null email throws on Trim and ends up as false.
                email = email.Trim();
                var addr = new System.Net.Mail.MailAddress(email);
                if (addr.Address == email)
                {
                    sw = true;
                }
            }
            catch (Exception x)
            {
            }
            return sw;
        }
        public static bool IsInternetOn()
        {
            bool sw = false;
            try
            {
                var current = Connectivity.Current.NetworkAccess;
                // Only full Internet access counts; ConstrainedInternet, Local and None all return
                // false.
                if (current == NetworkAccess.Internet)
                {
                    sw = true;
                }
            }
            catch (Exception x)
            {
            }
            return sw;
        }
        public static bool IsNumber(object p)
        {
            try
            {
                bool sw = false;
                // A null argument throws on ToString and is caught as false.
                if (Microsoft.VisualBasic.Information.IsNumeric(p.ToString()))
                {
                    sw = true;
                }
                return sw;
            }
            catch (Exception x)
            {
                return false;
            }
        }
        public static decimal RoundCeiling(decimal number, int ceiling)
        {
            decimal numberR = 0;
            try
            {
                // First rounds up to a whole number, then up to the next multiple of ceiling. For
                // example, 1234.2 with ceiling 50 becomes 1235, then 1235/50 = 24.7, ceiled to 25,
                // times 50 gives 1250.
                number = Math.Ceiling(number);
                // A zero ceiling throws DivideByZeroException, and a result outside int range
                // throws OverflowException on the cast. Both are caught and return 0.
                numberR = (int)(Math.Ceiling(number / ceiling) * ceiling);
            }
            catch (Exception x)
            {
            }
            return numberR;
        }
        public static string FixAddressShort(string pAdd)
        {
            string fix = pAdd;
            try
            {
                // The replacements are case-sensitive and match anywhere, including inside longer
                // words; for example "CALLEJON" becomes "CL.JON". A null input makes Replace
                // throw, and the catch returns the original null.
                fix = fix.Replace("CARRERA", "KRA.").
                Replace("CALLE", "CL.").
                Replace("AVENIDA", "AV.").
                Replace("DIAGONAL", "DIAG.").
                Replace("TRANSVERSAL", "TRANS.");
            }
            catch (Exception x)
            {
            }
            return fix;
        }
        public static async Task<string> ReadTextFile(string fileName)
        {
            try
            {
                // Opens a file bundled in the app package rather than one in the data directory.
                using var stream = await FileSystem.OpenAppPackageFileAsync(fileName);
                using var reader = new StreamReader(stream);
                var contents = await reader.ReadToEndAsync();
                return contents;
            }
            catch (Exception x)
            {
                // On failure the exception message is returned as if it were the file contents.
                return (x.Message);
            }
        }
    }
}
