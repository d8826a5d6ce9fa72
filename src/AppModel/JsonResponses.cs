/*
 * Defines the basic success/message reply, with both fields as strings that default to "false" and
 * "NONE".
 */
using System;
namespace LantaNia.AppModel
{
    public class JsonResponses
    {
        [Serializable]
        public class JsonResponseBasic
        {
            public string success { get; set; } = "false";
            public string message { get; set; } = "NONE";
        }
    }
}
