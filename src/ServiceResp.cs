/*
 * MyResult is the status, message and data envelope shared by the API and terminal calls.
 * ServiceResp is a separate, similar shape whose Success starts false.
 */
using Newtonsoft.Json;

namespace Melnelin.Local.Client
{
    public class ServiceResp
    {
        public object TDBResp { get; set; }
        public bool Success { get; set; } = false;
        public string Message { get; set; }
    }
    public class MyResult
    {
        /// <summary>
        /// Parameterless calls such as new MyResult() bind here rather than to the all-optional
        /// constructor, and both give the same defaults.
        /// </summary>
        public MyResult()
        {
            status = true;
            message = "";
            data = null;
        }
        public MyResult(bool status = true, string message = "", object data = null)
        {
            this.status = status;
            this.message = message;
            this.data = data;
        }
        public bool status { get; set; }
        public string message { get; set; }
        public object data { get; set; }
        /// <summary>
        /// Leaves data null and takes the status argument as given, so error(true) yields a passing
        /// result.
        /// </summary>
        public static MyResult error(bool status = false, string message = "")
        {
            return new MyResult()
            {
                status = status,
                message = message
            };
        }
        public static MyResult success(bool status = true, string message = "", object data = null)
        {
            return new MyResult()
            {
                status = status,
                message = message,
                data = data
            };
        }
        /// <summary>
        /// Serializes the whole envelope with Newtonsoft; GetVersion returns this text.
        /// </summary>
        public string toString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
