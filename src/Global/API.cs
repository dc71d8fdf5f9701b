/*
 * Request and response shapes for the API, plus ToJson, which serializes with JsonConvert's
 * default settings. SimpleResponse<T> adds a typed Value to the Message of DefaultResponse.
 * Filter's ToString returns its own ToJson, and since Filter declares no properties, that is {}.
 */
using Newtonsoft.Json;
using valmetra.Standard.Base.Enums;

namespace valmetra.Standard.Global.API
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Extends object, so it is offered on every value; JsonConvert writes a null receiver as
        /// the text null.
        /// </summary>
        public static string ToJson(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }

    public class DefaultResponse
    {
        public string Message { get; set; }
    }

    public class SimpleResponse<T> : DefaultResponse
    {
        public T Value { get; set; }
    }

    public interface ICreateUserResponse
    {
        string Message { get; set; }
        CreateUserResultType Result { get; set; }
    }

    public class EditUserDataRequest
    {
        public string Username { get; set; }
        public string Passwort { get; set; }
    }
}

namespace valmetra.Standard.Global.API.FilterStructs
{
    /// <summary>
    /// Ein Filter ohne Bedingungen; ToString() gibt sein JSON.
    /// </summary>
    public class Filter
    {
        public override string ToString()
        {
            return this.ToJson();
        }
    }

    public class SearchJob
    {
        public string SearchText { get; set; }
    }
}
