/*
 * Checks the amount helpers against fixed examples: Spanish words for peso and centavo amounts,
 * Chinese words for amounts, and the parsing and extraction of Argentine-formatted numbers, where
 * a dot groups thousands and a comma marks decimals. Every call is static, so the tests share no
 * state and need no order. The one global change is the current culture, which a single test swaps
 * and puts back in a finally block.
 */
using System.Globalization;
using Xunit;

namespace MercadoPagoNotifyWPF.Tests;

public class AmountTests
{
    /// <summary>
    /// Attribute arguments can't be decimal, so amounts arrive as double and are cast before the
    /// call. 21 and 31 check the short form of one before the currency noun. 12345.5 shows that
    /// half a peso is spoken as fifty centavos, and -5 that a negative amount gets a leading minus
    /// word.
    /// </summary>
    [Theory]
    [InlineData(1, "un Peso")]
    [InlineData(21, "veintiún Pesos")]
    [InlineData(31, "treinta y un Pesos")]
    [InlineData(1500, "mil quinientos Pesos")]
    [InlineData(12345.5, "doce mil trescientos cuarenta y cinco Pesos con cincuenta centavos")]
    [InlineData(-5, "menos cinco Pesos")]
    public void SpanishWordsOfAnAmount(double amount, string words)
    {
        Assert.Equal(words, SpanishNumberConverter.SpanishCurrencyToWords((decimal)amount));
    }

    /// <summary>
    /// These cases pass the double straight through. 5500.5 checks a fractional tenth, 10005 a run
    /// of empty places inside the number, and 200000 a ten-thousands group with nothing after it.
    /// </summary>
    [Theory]
    [InlineData(5500, "伍仟伍佰元整")]
    [InlineData(5500.5, "伍仟伍佰元伍角")]
    [InlineData(10005, "壹万零伍元整")]
    [InlineData(200000, "贰拾万元整")]
    public void ChineseWordsOfAnAmount(double amount, string words)
    {
        Assert.Equal(words, ChineseNumberConverter.Convert(amount));
    }

    [Fact]
    public void ChineseWordsDoNotDependOnAnArgentineCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // This culture uses a comma as its decimal separator. A converter that formatted or parsed
        // the double through the current culture would misread the .5 here.
        CultureInfo.CurrentCulture = new CultureInfo("es-AR");
        try
        {
            Assert.Equal("伍仟伍佰元伍角", ChineseNumberConverter.Convert(5500.5));
        }
        finally
        {
            // CurrentCulture belongs to the thread, so it is restored even when the assertion
            // throws; otherwise it would carry into later tests run on the same thread.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ArgentineAmountsAreParsed()
    {
        // Both separator styles must parse. A lone dot with two digits after it is a decimal
        // point, as 1234.56 shows, while 15.000 giving 15000 shows that a dot with three digits
        // after it is a thousands separator.
        Assert.True(ArgentineCurrencyParser.TryParse("1.234,56", out decimal withCents));
        Assert.Equal(1234.56m, withCents);
        Assert.True(ArgentineCurrencyParser.TryParse("4.600,00", out decimal thousands));
        Assert.Equal(4600m, thousands);
        Assert.True(ArgentineCurrencyParser.TryParse("1234.56", out decimal withDot));
        Assert.Equal(1234.56m, withDot);
        Assert.True(ArgentineCurrencyParser.TryParse("15.000", out decimal noCents));
        Assert.Equal(15000m, noCents);
        // The Spanish converter's parser must also accept a leading currency sign and a space.
        Assert.True(SpanishNumberConverter.TryParseArgentineAmount("$ 15.000", out decimal spelled));
        Assert.Equal(15000m, spelled);
        // Signed text and words are refused with false.
        Assert.False(ArgentineCurrencyParser.TryParse("-5,00", out _));
        Assert.False(ArgentineCurrencyParser.TryParse("+5", out _));
        Assert.False(ArgentineCurrencyParser.TryParse("Monto", out _));
    }

    [Fact]
    public void AnAmountIsFoundInText()
    {
        // TryExtract must find the number inside surrounding text, with or without a currency
        // sign. Text with no digits returns false.
        Assert.True(ArgentineCurrencyParser.TryExtract("Monto $4.600,00 acreditado", out decimal amount));
        Assert.Equal(4600m, amount);
        Assert.True(ArgentineCurrencyParser.TryExtract("Total: 1.234,56", out decimal withCents));
        Assert.Equal(1234.56m, withCents);
        Assert.True(ArgentineCurrencyParser.TryExtract("Total: 1234.56", out decimal withDot));
        Assert.Equal(1234.56m, withDot);
        Assert.True(ArgentineCurrencyParser.TryExtract("Monto $15.000 acreditado", out decimal noCents));
        Assert.Equal(15000m, noCents);
        Assert.False(ArgentineCurrencyParser.TryExtract("Oferta especial", out _));
    }
}
