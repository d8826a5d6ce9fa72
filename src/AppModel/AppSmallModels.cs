using Newtonsoft.Json;

namespace LantaNia.AppModel
{
    /// <summary>
    /// The driver's place in a zone's queue; Turn 0 means none.
    /// </summary>
    public class AppZoneTurnModel
    {
        public int Turn { get; set; }
        public string ZoneName { get; set; } = "";
    }

    /// <summary>
    /// The socket login; its text is the JSON the [LOGIN] line carries.
    /// </summary>
    public class AppLoginModel
    {
        public string Email { get; set; } = "";
        public string Pw { get; set; } = "";

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// An item offered in a selection list.
    /// </summary>
    public class AppItemIdTextModel
    {
        public int Id { get; set; }
        public string Text { get; set; } = "";
    }
}
