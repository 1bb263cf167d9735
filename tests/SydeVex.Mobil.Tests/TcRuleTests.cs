using System.Reflection;
using SydeVex.Mobil.Pages;

namespace SydeVex.Mobil.Tests;

/// <summary>BildirimPage's TC rules: check digits, finding a TC in OCR text, reading the card's MRZ lines.</summary>
public class TcRuleTests
{
    /// <summary>
    /// The rules are private static methods reached by name, so a rename or signature change fails
    /// here only at run time.
    /// </summary>
    static object? Call(string method, params object[] args) =>
        typeof(BildirimPage).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    /// <summary>
    /// The result's properties are read by name, so AdSoyad, DogumTarihi and TckNo must keep these
    /// names.
    /// </summary>
    static (string? AdSoyad, DateTime? DogumTarihi, string? Tc) Mrz(string text)
    {
        var result = Call("ExtractKimlikBilgileri", text)!;
        object? Get(string name) => result.GetType().GetProperty(name)!.GetValue(result);
        return ((string?)Get("AdSoyad"), (DateTime?)Get("DogumTarihi"), (string?)Get("TckNo"));
    }

    [Theory]
    [InlineData("18452306762", true)]
    [InlineData("18452306752", false)]  // 10th digit
    [InlineData("18452306763", false)]  // 11th digit
    [InlineData("08452306762", false)]  // leading zero
    [InlineData("1845230676", false)]   // length
    [InlineData("1845230676x", false)]  // not a digit
    public void TcNumber_CheckDigits(string tc, bool valid) => Assert.Equal(valid, Call("IsValidTckn", tc));

    [Fact]
    public void TcExtraction_TakesTheFirstValidNumber()
    {
        // The first number fails its 11th check digit, so the second, valid one is taken.
        Assert.Equal("21648035728", Call("ExtractValidTckn", "No 18452306763 / 21648035728"));
        Assert.Equal("18452306762", Call("ExtractValidTckn", "T.C. 1845 2306 762 KIMLIK"));  // digits split by OCR
        Assert.Null(Call("ExtractValidTckn", "SURUCU BELGESI 123"));
    }

    [Fact]
    public void Mrz_GivesNameBirthDateAndTc()
    {
        var mrz = "I<TURA12B34567<21648035728<<<\n9001014M3001012TUR<<<<<<<<<<<6\nAK<<VELI<<<<<<<<<<<<<<<<<<<<<<";
        // The MRZ's third line holds the surname first; the result gives the given name first.
        Assert.Equal(("VELI AK", new DateTime(1990, 1, 1), "21648035728"), Mrz(mrz));

        // A birth date in the future is dropped; two MRZ lines are not enough.
        Assert.Null(Mrz(mrz.Replace("9001014", "4912314")).DogumTarihi);
        Assert.Equal((null, null, null), Mrz("I<TURA12B34567<21648035728<<<\n9001014M3001012TUR<<<<<<<<<<<6"));
    }
}
