using System;
namespace LantaNia.AppModel
{
    public class JsonResponses
    {
        [Serializable]
        public class JsonResponseBasic
        {
            public string success { get; set; } = "false".ToString().ToLower();
            public string message { get; set; } = "NONE";
        }
    }
}
