/*
 * Holds three independent pieces: a plain result record of counts for a sync run, a small WPF
 * dialog that lets the user retry a Gmail reconnection, and static helpers that write amounts as
 * Spanish words and parse Argentine-formatted amounts. The dialog receives its reconnect work as a
 * delegate and closes itself only after that work succeeds. The converter methods are stateless
 * and recursive: larger numbers are split into millions, thousands and remainders, and each part
 * is spelled by the same method.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MercadoPagoNotifyWPF;

/// <summary>
/// Only settable counters and the From/To bounds, with no logic, so nothing here checks that
/// Inserted, Duplicates and Failed add up to the matched count.
/// </summary>
public sealed class TotalcoinHistorySyncResult
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int EmailsScanned { get; set; }
    public int TotalcoinMatched { get; set; }
    public int Inserted { get; set; }
    public int Duplicates { get; set; }
    public int Failed { get; set; }
}

public sealed class GoogleReauthorizationWindow : Window
{
    /// <summary>
    /// Invoked only from the retry button. Any exception it throws is shown to the user instead of
    /// closing the window.
    /// </summary>
    private readonly Func<Task> reconnect;
    private readonly Button reconnectButton;
    private readonly TextBlock statusText;

    public GoogleReauthorizationWindow(Func<Task> reconnect)
    {
        this.reconnect = reconnect;
        Title = "Conexión con Gmail";
        Width = 430;
        Height = 238;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = new SolidColorBrush(Color.FromRgb(8, 20, 42));

        var panel = new StackPanel { Margin = new Thickness(28, 22, 28, 18) };
        panel.Children.Add(new TextBlock
        {
            Text = "Reconectar Gmail",
            Foreground = new SolidColorBrush(Color.FromRgb(102, 233, 255)),
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 16)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "El navegador se abrió para volver a autorizar Gmail.",
            Foreground = Brushes.White,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Esperá a que Google confirme la autorización. Este mensaje se cerrará solo cuando Theo pueda volver a leer Gmail.",
            Foreground = new SolidColorBrush(Color.FromRgb(177, 197, 220)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });
        // Starts empty, so it takes no space visually until a retry writes progress or an error
        // into it.
        statusText = new TextBlock
        {
            Foreground = Brushes.Orange,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(statusText);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var closeButton = new Button { Content = "Cerrar", Width = 82, Height = 32, Margin = new Thickness(0, 0, 10, 0) };
        closeButton.Click += (_, _) => Close();
        reconnectButton = new Button
        {
            Content = "Reintentar",
            Width = 132,
            Height = 32,
            Background = new SolidColorBrush(Color.FromRgb(36, 132, 220)),
            Foreground = Brushes.White
        };
        reconnectButton.Click += async (_, _) =>
        {
            // Disabling the button during the await keeps repeated clicks from starting
            // overlapping reconnect attempts.
            reconnectButton.IsEnabled = false;
            statusText.Text = "Reiniciando la conexión de Gmail...";
            try
            {
                await reconnect();
                // The window closes only after the delegate completes without throwing, so a
                // failed authorization leaves the dialog open.
                Close();
            }
            catch (Exception ex)
            {
                // The button is re-enabled only on failure, allowing another attempt with the
                // error message still visible.
                statusText.Text = $"Todavía falta autorizar Gmail: {ex.Message}";
                reconnectButton.IsEnabled = true;
            }
        };
        actions.Children.Add(closeButton);
        actions.Children.Add(reconnectButton);
        panel.Children.Add(actions);
        Content = panel;
    }
}

public static class SpanishNumberConverter
{
    /// <summary>
    /// Indexed directly by value for 0 to 15. Larger numbers reuse these entries for their last
    /// digit.
    /// </summary>
    private static readonly string[] Units =
    {
        "cero", "uno", "dos", "tres", "cuatro", "cinco", "seis", "siete",
        "ocho", "nueve", "diez", "once", "doce", "trece", "catorce", "quince"
    };

    /// <summary>
    /// Indexed by the tens digit. Slots 0 and 1 stay empty because values below 20 return before
    /// this table is used.
    /// </summary>
    private static readonly string[] Tens =
    {
        "", "", "veinte", "treinta", "cuarenta", "cincuenta",
        "sesenta", "setenta", "ochenta", "noventa"
    };

    public static string SpanishNumberToWords(long number)
    {
        if (number == 0) return "cero";
        // Spells the absolute value and prefixes "menos", so -21 gives "menos veintiuno".
        if (number < 0) return "menos " + SpanishNumberToWords(Math.Abs(number));

        if (number < 16)
            return Units[number];

        if (number < 20)
            return "dieci" + (number == 16 ? "séis" : Units[number - 10]);

        if (number < 30)
        {
            // These values need an accent or irregular form, so they cannot be built as "veinti"
            // plus the unit. 24, for example, gives "veinticuatro".
            if (number == 20) return "veinte";
            if (number == 21) return "veintiuno";
            if (number == 22) return "veintidós";
            if (number == 23) return "veintitrés";
            if (number == 26) return "veintiséis";
            return "veinti" + Units[number - 20];
        }

        if (number < 100)
            return Tens[number / 10] + (number % 10 == 0 ? "" : " y " + Units[number % 10]);

        if (number < 1000)
        {
            if (number == 100) return "cien";

            // Exactly 100 already returned "cien", so 101 gives "ciento uno". The 5, 7 and 9
            // hundreds are irregular. Others join the unit and "cientos", so 300 gives
            // "trescientos".
            var hundred = number / 100 == 1 ? "ciento" :
                number / 100 == 5 ? "quinientos" :
                number / 100 == 7 ? "setecientos" :
                number / 100 == 9 ? "novecientos" :
                Units[number / 100] + "cientos";

            return hundred + (number % 100 == 0 ? "" : " " + SpanishNumberToWords(number % 100));
        }

        if (number < 1000000)
        {
            var thousands = number / 1000;
            // A single thousand is "mil" rather than "uno mil", e.g. 1500 gives "mil quinientos",
            // and a final "uno" shortens before "mil", e.g. 21000 gives "veintiún mil".
            return (thousands == 1 ? "mil" : ShortenUno(SpanishNumberToWords(thousands)) + " mil") +
                   (number % 1000 == 0 ? "" : " " + SpanishNumberToWords(number % 1000));
        }

        var millions = number / 1000000;
        // For 21,000,000, the millions part 21 spells "veintiuno" and shortens, giving "veintiún
        // millones". For 1,000,500 the result is "un millón quinientos".
        return (millions == 1 ? "un millón" : ShortenUno(SpanishNumberToWords(millions)) + " millones") +
               (number % 1000000 == 0 ? "" : " " + SpanishNumberToWords(number % 1000000));
    }

    public static string SpanishCurrencyToWords(decimal amount)
    {
        // Rounding first makes the cent count exact. 2.345 becomes 2.35, with integer 2 and cents
        // 35.
        amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        var integer = decimal.ToInt64(decimal.Truncate(Math.Abs(amount)));
        var cents = decimal.ToInt32((Math.Abs(amount) - integer) * 100);
        var words = SpanishNumberToWords(integer);
        // Before "Peso(s)" a final "uno" shortens: 1 gives "un Peso", 21 gives "veintiún Pesos",
        // 31 gives "treinta y un Pesos".
        if (integer == 1)
            words = "un";
        else if (words.EndsWith("veintiuno", StringComparison.Ordinal))
            words = words.Substring(0, words.Length - 9) + "veintiún";
        else if (words.EndsWith("uno", StringComparison.Ordinal))
            words = words.Substring(0, words.Length - 3) + "un";

        var result = (amount < 0 ? "menos " : "") + words + (integer == 1 ? " Peso" : " Pesos");
        // Cents also shorten, so 21.01 gives "veintiún Pesos con un centavo". Zero cents omit the
        // "con" part entirely.
        return cents > 0 ? $"{result} con {ShortenUno(SpanishNumberToWords(cents))} centavo{(cents == 1 ? "" : "s")}" : result;
    }

    // Before a noun or "mil", a final "uno" shortens: "uno" gives "un", "veintiuno" gives "veintiún".
    private static string ShortenUno(string words)
    {
        if (!words.EndsWith("uno", StringComparison.Ordinal)) return words;
        return words.Substring(0, words.Length - 3) + (words.EndsWith("veintiuno", StringComparison.Ordinal) ? "ún" : "un");
    }

    public static bool TryParseArgentineAmount(string? text, out decimal amount)
    {
        // Set before any check, so every false return leaves amount at zero.
        amount = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Currency markers are stripped first. When a comma is present, dots are treated as
        // thousands separators and the comma as the decimal point, so "$ 1.234,56" parses as
        // 1234.56. Without a comma, dots between groups of three digits are thousands
        // separators, so "1.234" parses as 1234, and any other dot is the decimal point.
        var normalized = text.Trim().Replace("$", "").Replace("ARS", "").Trim();
        if (normalized.Contains(","))
            normalized = normalized.Replace(".", "").Replace(',', '.');
        else if (Regex.IsMatch(normalized, @"^\d{1,3}(\.\d{3})+$"))
            normalized = normalized.Replace(".", "");
        // Parsing is culture-invariant, so the normalized text must use "." for decimals. Text
        // that still is not a number, such as "abc", returns false.
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }
}
