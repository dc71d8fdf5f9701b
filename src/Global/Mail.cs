/*
 * Request and response shapes for mail. They cover sending a message, contacts found by a search,
 * and filling Textmarken in HTML. For that last case, the request pairs HTML with a map from
 * Textmarke names to values, and the response carries the resulting HTML.
 */
using System.Collections.Generic;

namespace valmetra.Standard.Global.Mail
{
    public class SendMailRequest
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    public class MailSearchContactsResultItem
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class FillHtmlTextmarkenRequest
    {
        public string Html { get; set; }
        public Dictionary<string, string> Textmarken { get; set; }
    }

    public class FillHtmlTextmarkenResponse
    {
        public string Html { get; set; }
    }
}
