// Stand-in for the maker's OWSSDK library, which no registry serves: only what src/ calls.
namespace OWSSDK.Data
{
    /// <summary>
    /// The XML body of an error answer.
    /// </summary>
    public class Error
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// What the service says of the caller whose signature it verified.
    /// </summary>
    public class LoginResponse
    {
        public string AccessKey { get; set; }
    }
}
