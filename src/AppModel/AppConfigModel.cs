/*
 * Static, process-wide settings for the one selected office: the strings start empty and
 * ListenPort at 0, and every key in the chosen offices.json entry must name one of these
 * properties or SetServer throws.
 */
namespace LantaNia.AppModel
{
    /// <summary>
    /// The chosen office's endpoints; MauiProgram.SetServer fills them from the packaged
    /// offices.json.
    /// </summary>
    public static class AppConfigModel
    {
        public static string OfficeName { get; set; } = "";
        public static string OfficeFlag { get; set; } = "";
        /// <summary>
        /// HttpPostRequest appends its request path directly to this value.
        /// </summary>
        public static string UrlApi { get; set; } = "";
        public static string UrlPhotosDrivers { get; set; } = "";
        public static string UrlPhotosPassengers { get; set; } = "";
        public static string UrlWeb { get; set; } = "";
        public static string UrlMaps { get; set; } = "";
        public static string ListenIP { get; set; } = "";
        public static int ListenPort { get; set; } = 0;
    }
}
