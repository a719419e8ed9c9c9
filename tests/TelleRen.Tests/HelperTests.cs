/*
 * Pins down, by example, what the shared helpers return: amounts written out in Romanian words,
 * the cent-rounding variants, four-character base-36 product codes with EAN-13 check digits, and a
 * privacy report that enumerates itself. Each test calls static helpers directly with literal
 * input, with no database or server behind them.
 */
using System;
using System.Globalization;
using TelleRen;
using Xunit;

public class HelperTests
{
    [Fact]
    public void AmountsInRomanianWords()
    {
        // Sets the culture process-wide before any amount is converted, so the expected strings
        // below hold whatever culture the machine running the tests has.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("zero", PriceConvertor.Prep_number(0m));
        Assert.Equal("o suta douazeci si trei Lei ", PriceConvertor.Prep_number(123m));
        Assert.Equal(" doua milioane trei sute patruzeci si cinci de mii sase sute saptezeci si opt Lei ", PriceConvertor.Prep_number(2345678m));
        Assert.Equal(" trei  Lei  si cincizeci Bani", PriceConvertor.Prep_number(3.5m));
        Assert.Equal(" sapte  Lei  si nouazeci si noua Bani", PriceConvertor.Prep_number(7.99m));
        Assert.Equal("doisprezece Lei  si cinci  Bani", PriceConvertor.Prep_number(12.050m));
        Assert.Equal("doisprezece Lei  si zece Bani", PriceConvertor.Prep_number(12.100m));
        Assert.Equal("o suta cinci Lei ", PriceConvertor.Prep_number(105m));
        Assert.Equal(" trei mii o suta  Lei ", PriceConvertor.Prep_number(3100m));
        Assert.Equal("o suta  de mii  Lei ", PriceConvertor.Prep_number(100000m));
        // Ten million is the first amount refused, so the helper handles at most seven integer
        // digits.
        Assert.Equal("Numar prea mare", PriceConvertor.Prep_number(10000000m));
    }

    [Fact]
    public void Rounding()
    {
        // 12.37 goes down to the 0.05 step below it, 12.35, while FullRound sends the midpoints
        // 12.375 and 12.325 to the nearer tenth, and Round takes -2.345 away from zero to -2.35.
        Assert.Equal(12.35m, Rounder.RoundToNearestDown(12.37m));
        Assert.Equal(12.40m, Rounder.FullRound(12.375m));
        Assert.Equal(12.30m, Rounder.FullRound(12.325m));
        Assert.Equal(-2.35m, Rounder.Round(-2.345m));
    }

    [Fact]
    public void ProductCodes()
    {
        // Results are padded to four digits, so 36 becomes "0010". 36^4 = 1679616 wraps round to
        // "0000", and a negative input gives "-1".
        Assert.Equal("0010", ProductOperations.Base10ToBase36(36));
        Assert.Equal("000-", ProductOperations.Base10ToBase36(24));
        Assert.Equal("0000", ProductOperations.Base10ToBase36(1679616));
        Assert.Equal("-1", ProductOperations.Base10ToBase36(-5));

        // Gives the same digit for 12 digits and for 13 digits, whose last is ignored. Eleven
        // digits or a non-digit throw exactly System.Exception.
        Assert.Equal(1, ProductOperations.GetEan13Checkdigit("400638133393"));
        Assert.Equal(1, ProductOperations.GetEan13Checkdigit("4006381333931"));
        Assert.Equal(0, ProductOperations.GetEan13Checkdigit("501234567890"));
        Assert.Throws<Exception>(() => ProductOperations.GetEan13Checkdigit("40063813339"));
        Assert.Throws<Exception>(() => ProductOperations.GetEan13Checkdigit("40063813339X"));
    }

    [Fact]
    public void PrivacyReportIsItsOwnSingleRow()
    {
        var data = new PrivacyReportData(new PrivacyInformations { firstName = "Ion", streetNo = "12B", city = "Cluj" });
        // The report is a one-row sequence whose single row is the report itself; streetNo comes
        // out as streetNumber and createTime as today's date in dd.MM.yyyy.
        Assert.Same(data, Assert.Single(data));
        Assert.Equal(("Ion", "12B", "Cluj"), (data.firstName, data.streetNumber, data.city));
        Assert.Equal(DateTime.Now.ToString("dd.MM.yyyy"), data.createTime);
    }
}
