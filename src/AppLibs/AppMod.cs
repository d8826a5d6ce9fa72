/*
 * Static helpers for JSON conversion via Newtonsoft.Json, reflection-based property copying,
 * seconds-to-ticks conversion, whitespace cleanup and integer checks. Each helper catches its own
 * exceptions and returns a fallback value or error text.
 */
using Newtonsoft.Json;

namespace LantaNia.AppLibs
{
    public static class AppMod
    {
        public static bool IsNumeric(string abc)
        {// test if value is a number
            bool result = false;
            try
            {
                long val = 0;
                // Only values that fit in a long pass, so "12" is true while "1.5" and
                // "99999999999999999999" are false.
                result = long.TryParse(abc, out val);
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// On bad JSON this returns the error text as a string instead of the requested type, so
        /// callers that cast with as receive null.
        /// </summary>
        public static async Task<object> JsonToClass(string strJson, System.Type mType)
        {
            try
            {
                object r = JsonConvert.DeserializeObject(strJson, mType);
                return r;
            }
            catch (Exception e)
            {
                return ("JsonToClass: " + e.Message);
            }
            finally
            {
                await Task.Run(() => true);
            }
        }

        public static string JsonFromClass(object obj)
        {
            try
            {
                return JsonConvert.SerializeObject(obj);
            }
            catch (Exception e)
            {
                return "JsonFromClass: " + e.Message;
            }
        }

        public static void CopyObjectProperties(object pObjSrc, Object pObjDest)
        {
            try
            {
                object objFrom = pObjSrc;
                System.Reflection.PropertyInfo[] infoPropFrom = objFrom.GetType().GetProperties();
                object objTo = pObjDest;
                System.Reflection.PropertyInfo[] infoPropTo = objTo.GetType().GetProperties();

                foreach (System.Reflection.PropertyInfo pifr in infoPropFrom)
                {
                    foreach (System.Reflection.PropertyInfo pito in infoPropTo)
                    {
                        // Properties pair up by name and by short type name, so an int never
                        // copies into a long; a failing set, such as on a property without a
                        // setter, is skipped and the rest still copy.
                        if (pifr.Name == pito.Name && pifr.PropertyType.Name == pito.PropertyType.Name)
                        {
                            try
                            {
                                pito.SetValue(objTo, pifr.GetValue(objFrom, null), null);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static long SecsToTicks(long pSecs)
        {
            long rmsg = 0;
            try
            {
                // TimeSpan.TicksPerSecond is ten million, so 3 seconds gives 30,000,000 ticks.
                rmsg = pSecs * TimeSpan.TicksPerSecond;
            }
            catch (Exception)
            {
            }
            return rmsg;
        }

        public static string StringFixChars(string s)
        {
            string result = "";
            try
            {
                result = s ?? "";
                result = result.Replace(Environment.NewLine, " ");
                result = result.Trim();
                // Runs of spaces collapse until none remain, so "a" + NewLine + "  b " becomes "a
                // b".
                while (result.Contains("  "))
                {
                    result = result.Replace("  ", " ");
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
    }
}
