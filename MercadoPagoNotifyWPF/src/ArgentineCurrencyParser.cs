using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MercadoPagoNotifyWPF
{
    public static class ArgentineCurrencyParser
    {
        /// <summary>
        /// Matches "1.234,56", "15.000", "1234.56", "1234" or "1234,56". The lookarounds stop a
        /// match from starting or ending inside a longer run of digits.
        /// </summary>
        private static readonly Regex AmountPattern = new Regex(
            @"(?<![\d])(?:\d{1,3}(?:\.\d{3})+(?:,\d{2})?|\d+\.\d{2}|\d+(?:,\d{2})?)(?!\d)",
            RegexOptions.Compiled);

        public static bool TryParse(string text, out decimal amount)
        {
            amount = 0m;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Spaces and non-breaking spaces are removed, and a comma becomes the decimal point:
            // "1234,56" gives 1234.56. With a comma, or in groups of three digits, dots are
            // thousands separators: "4.600,00" and "4.600" give 4600.
            string normalized = text.Trim()
                .Replace("\u00a0", "")
                .Replace(" ", "")
                .Trim()
                .Replace("\"", "");
            if (normalized.Contains(',') || Regex.IsMatch(normalized, @"^\d{1,3}(\.\d{3})+$"))
                normalized = normalized.Replace(".", "");
            normalized = normalized.Replace(',', '.');

            // AllowDecimalPoint alone rejects signs and thousands separators.
            return decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)
                && amount >= 0m;
        }

        public static bool TryExtract(string text, out decimal amount)
        {
            amount = 0m;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var match = AmountPattern.Match(text);
            return match.Success && TryParse(match.Value, out amount);
        }
    }
}
