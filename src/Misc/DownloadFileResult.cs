/*
 * Pairs downloaded file bytes with their file name.
 */
namespace valmetra.Standard.Api.Client.Misc
{
    public class DownloadFileResult
    {
        public byte[] Data { get; set; }
        public string Filename { get; set; }
    }
}
