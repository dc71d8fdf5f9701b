namespace valmetra.Standard.Api.Client
{
    /// <summary>
    /// The error body the server sends with a failed request.
    /// </summary>
    public class ApiExceptionInfo
    {
        public string ExceptionMessage { get; set; }
    }
}
