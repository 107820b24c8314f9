/*
 * Response envelope; Code and Message default to 200 and Success, so a success only sets Data and
 * an error sets Code and Message.
 */
using System.Collections.Generic;

namespace GALREVAN.Framework.ApiUtils.Responses
{
    public class ResponseObject<T>
    {
        public int Code { get; set; } = 200;
        public string Message { get; set; } = "Success";
        public T Data { get; set; }
    }

    public class ResponseList<T> : ResponseObject<List<T>>
    {
    }

    public class ResponseUpdateMulti : ResponseObject<object>
    {
    }
}
