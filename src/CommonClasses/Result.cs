/*
 * Command outcome. Result carries the success flag and the error texts, Result<T> adds typed data,
 * and static factories build successful or failed instances.
 */
using System.Text.Json.Serialization;

namespace CommonClasses
{
    /// <summary>
    /// Outcome of a command: success flag, texts and the data it carries.
    /// </summary>
    public class Result
    {
        public bool Success { get; set; }
        public string Description { get; set; }
        public string Error { get; set; }
        public int? ErrorCode { get; set; }

        /// <summary>
        /// Goes through the virtual GetDataObject, so a Result&lt;T&gt; held as a Result still
        /// returns its Data.
        /// </summary>
        public object GetData() => GetDataObject();
        /// <summary>
        /// Returns default when there is no data or the data is not a T. For example,
        /// GetData&lt;string&gt;() on a Result&lt;int&gt; gives null.
        /// </summary>
        public T GetData<T>() => GetDataObject() is T data ? data : default;
        protected virtual object GetDataObject() => null;

        public static Result Ok() => new Result { Success = true };
        public static Result<T> Ok<T>(T data) => new Result<T>(data) { Success = true };
        public static Result Fail() => new Result { Success = false };
        public static Result Fail(string error) => new Result { Success = false, Error = error };
        public static Result<T> Fail<T>(T data) => new Result<T>(data) { Success = false };
        public static Result<T> Fail<T>(string error) => new Result<T>(default) { Success = false, Error = error };
    }

    /// <summary>
    /// Result that carries data of type T.
    /// </summary>
    public class Result<T> : Result
    {
        public T Data { get; set; }

        /// <summary>
        /// Both attributes let System.Text.Json and Newtonsoft build the object through this
        /// constructor, passing it the data value.
        /// </summary>
        [JsonConstructor]
        [Newtonsoft.Json.JsonConstructor]
        public Result(T data)
        {
            Data = data;
        }

        /// <summary>
        /// Hides the base GetData(), so a call on a Result&lt;T&gt; variable returns T without a
        /// cast.
        /// </summary>
        public new T GetData() => Data;
        protected override object GetDataObject() => Data;
    }
}
