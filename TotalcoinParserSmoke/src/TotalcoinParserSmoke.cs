/*
 * Runs a smoke check of TotalcoinEmailParser against three hand-built messages from one sender
 * address: a plain-text transfer notice, an HTML notice with amount and sender in table cells, and
 * a promotional mail. Each case throws on the first mismatch, so the PASS line prints only when
 * all three hold.
 */
using System;
using MercadoPagoNotifyWPF;
using MimeKit;

internal static class TotalcoinParserSmoke
{
    private static void Main()
    {
        var parser = new TotalcoinEmailParser();

        var plainMessage = new MimeMessage();
        plainMessage.From.Add(MailboxAddress.Parse("totalcoin@totalcoin.com"));
        plainMessage.Subject = "Totalcoin";
        plainMessage.Body = new TextPart("plain")
        {
            Text =
                "Hola Ana Torres,\n" +
                "Lucia Fernanda Gomez Ruiz te envió dinero y se acreditó en tu cuenta.\n" +
                "Monto $4.600,00\n" +
                "Remitente Lucia Fernanda Gomez Ruiz"
        };
        var plainEvent = parser.Parse(plainMessage, "msg-1");
        // The amount uses a dot for thousands and a comma for decimals, so $4.600,00 must come
        // back as 4600, and the sender must match the full four-word name exactly.
        if (plainEvent == null || plainEvent.Amount != 4600m || plainEvent.Sender != "Lucia Fernanda Gomez Ruiz")
        {
            throw new Exception("plain failed");
        }

        var htmlMessage = new MimeMessage();
        htmlMessage.From.Add(MailboxAddress.Parse("totalcoin@totalcoin.com"));
        htmlMessage.Subject = "Totalcoin";
        var htmlBody = new BodyBuilder
        {
            HtmlBody =
                "<div>Hola Ana Torres,</div>" +
                "<div>Martin Jose Diaz te envió dinero y se acreditó en tu cuenta.</div>" +
                "<table><tr><td>Monto</td><td>$6.900,00</td></tr>" +
                "<tr><td>Remitente</td><td>Martin Jose Diaz</td></tr></table>"
        };
        htmlMessage.Body = htmlBody.ToMessageBody();
        var htmlEvent = parser.Parse(htmlMessage, "msg-2");
        // Same checks as the plain case, but here amount and sender sit in separate table cells of
        // an HTML body.
        if (htmlEvent == null || htmlEvent.Amount != 6900m || htmlEvent.Sender != "Martin Jose Diaz")
        {
            throw new Exception("html failed");
        }

        var promoMessage = new MimeMessage();
        promoMessage.From.Add(MailboxAddress.Parse("totalcoin@totalcoin.com"));
        promoMessage.Subject = "Oferta";
        promoMessage.Body = new TextPart("plain")
        {
            Text = "Oferta especial"
        };
        // A message without the transfer wording must yield null rather than an event.
        if (parser.Parse(promoMessage, "msg-3") != null)
        {
            throw new Exception("marketing failed");
        }

        Console.WriteLine("PASS: plain, HTML, sender, amount, marketing rejection");
    }
}
