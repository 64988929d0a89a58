/*
 * Checks the pure rules in StsLogic for classifying score columns, counting components, parsing
 * score text and reading verification input.
 */
using SolleDex.Models;
using SolleDex.Services;

namespace EldeZa.Tests;

public class StsLogicTests
{
    /// <summary>
    /// The title's number sets the position, and the type comes from the category: tugas counts as
    /// formatif, and ulangan_harian as sumatif. A title without a number gets position 0, and the
    /// title SAS yields sas even under lainnya.
    /// </summary>
    [Theory]
    [InlineData("formatif", "Formatif 3", "formatif", 3)]
    [InlineData("tugas", "Tugas 4", "formatif", 4)]
    [InlineData("ulangan_harian", "UH 1", "sumatif", 1)]
    [InlineData("lainnya", "SAS", "sas", 0)]
    [InlineData("sts", "Tengah semester", "sts", 0)]
    [InlineData("formatif", "Proyek", "formatif", 0)]
    public void Classify_TitleNumberFirst_ThenCategory(string category, string title, string type, int position) =>
        Assert.Equal((type, position), StsLogic.Classify(category, title));

    [Fact]
    public void ComponentCounts_AreTheHighestNumbers_AndFillTheSheetsFormatifColumns()
    {
        // The counts are the highest numbers seen, not row counts: Formatif 1 and Formatif 4 give
        // 4, and Sumatif 2 gives 2. The STS row adds nothing.
        var scores = new List<StsScoreRow>
        {
            new() { Category = "formatif", Title = "Formatif 1" },
            new() { Category = "formatif", Title = "Formatif 4" },
            new() { Category = "sumatif", Title = "Sumatif 2" },
            new() { Category = "sts", Title = "STS" }
        };
        Assert.Equal((4, 2), StsLogic.ComponentCounts(scores));
        Assert.Equal(4, new RaporSheetData { Scores = scores }.FormatifColumnCount);
    }

    /// <summary>
    /// Surrounding spaces are ignored and a comma is read as the decimal point. Values outside 0 to
    /// 100, and empty text, give null.
    /// </summary>
    [Theory]
    [InlineData(" 72,5 ", 72.5)]
    [InlineData("100", 100.0)]
    [InlineData("101", null)]
    [InlineData("-3", null)]
    [InlineData("", null)]
    public void ParseScore_AcceptsZeroToHundred(string text, double? expected) =>
        Assert.Equal(expected is null ? null : (decimal?)expected, StsLogic.ParseScore(text));

    [Fact]
    public void ParseVerifyInput_ReadsTheLinkOrTheBareToken()
    {
        var token = Guid.NewGuid();
        var student = Guid.NewGuid();
        // The token is taken from the verifikasi-rapor path and the student from the s parameter.
        // A bare token has no student, and any other link yields null.
        Assert.Equal((token, (Guid?)student), StsLogic.ParseVerifyInput($"https://lms.sekolah.test/verifikasi-rapor/{token}?s={student}"));
        Assert.Equal((token, (Guid?)null), StsLogic.ParseVerifyInput($" {token} "));
        Assert.Null(StsLogic.ParseVerifyInput("https://lms.sekolah.test/rapor/123"));
    }
}
