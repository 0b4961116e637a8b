/*
 * Checks helpers that need no server: ApiUrlBuilder's version normalisation and escaping of path
 * arguments, the EncryptionHelper round trip with generated keys, and StudyCardParser's extraction
 * of question-and-answer cards.
 */
using Microsoft.Extensions.Options;
using PeldaTia.Shared.Helpers;
using PeldaTia.Shared.Models.Configuration;
using PeldaTia.Shared.Services;
using PeldaTia.Shared.Utilities;
using System.Security.Cryptography;

namespace PeldaTia.Shared.Tests;

public class RuleTests
{
    private static ApiUrlBuilder Urls(string version) => new(Options.Create(new ApiConfiguration { Version = version }));

    /// <summary>
    /// Whitespace is trimmed and "v" is added only when no v or V leads, so " 6.0 " and "v6.0" both
    /// give "api/v6.0", while "V2" keeps its capital.
    /// </summary>
    [Theory]
    [InlineData(" 6.0 ", "api/v6.0")]
    [InlineData("v6.0", "api/v6.0")]
    [InlineData("V2", "api/V2")]
    public void ApiUrlBuilder_NormalisesTheConfiguredVersion(string version, string basePath) =>
        Assert.Equal(basePath, Urls(version).ApiBasePath);

    [Fact]
    public void ApiUrlBuilder_GivesRelativePaths_WithEscapedArguments()
    {
        var urls = Urls("6.0");
        Assert.Equal("api/v6.0/auth/login", urls.AuthLogin());
        // Arguments are percent-escaped, including the apostrophe and slash, so a name stays one
        // path segment.
        Assert.Equal("api/v6.0/drug/summary/st%20john%27s%2Fwort", urls.DrugSummary("st john's/wort"));
        Assert.Equal("api/v6.0/in-app-events/content/SLEEP2026", urls.InAppEventContent("SLEEP2026"));
        Assert.Equal("api/v6.0/in-app-events/content/SLEEP2026/pt-BR", urls.InAppEventContent("SLEEP2026", "pt-BR"));
        Assert.Equal("api/v6.0/agreement/accept/3", urls.AgreementAccept(3));
        // A leading slash on the endpoint is dropped, giving one separator.
        Assert.Equal("api/v6.0/x/y", urls.BuildEndpoint("/x/y"));
    }

    [Fact]
    public void EncryptionHelper_RoundTrips_AndRefusesAnotherKey()
    {
        var key = EncryptionHelper.GenerateKey();
        var data = "%PDF-1.7 test"u8.ToArray();
        var encrypted = EncryptionHelper.Encrypt(data, key);

        // Compares only the last bytes, as many as the plaintext has, since the encrypted output
        // is at least that long.
        Assert.NotEqual(data, encrypted[^data.Length..]);
        Assert.Equal(data, EncryptionHelper.Decrypt(encrypted, key));
        // ThrowsAny also accepts subclasses of CryptographicException, such as an authentication
        // tag mismatch.
        Assert.ThrowsAny<CryptographicException>(() => EncryptionHelper.Decrypt(encrypted, EncryptionHelper.GenerateKey()));
    }

    [Fact]
    public void StudyCardParser_ReadsCardsOfTheStudyBlockOnly()
    {
        // Only lines inside the :::study block count. Bold markers are accepted, an answer runs on
        // over the next line joined by a newline, and the "Question:" line gives no card.
        var cards = StudyCardParser.Parse("""
            Intro Q: not a card
            :::study
            **Q:** What is OSA?
            **A:** Obstructive sleep apnea,
            a breathing disorder.
            Question: Unanswered?
            Q: First-line treatment?
            A: CPAP
            :::
            Q: After the block?
            A: ignored
            """);

        Assert.Equal(
            [new("What is OSA?", "Obstructive sleep apnea,\na breathing disorder."), new("First-line treatment?", "CPAP")],
            cards);
        // Without a study block, the whole text is read.
        Assert.Single(StudyCardParser.Parse("Q: One?\nA: Yes"));
        Assert.Empty(StudyCardParser.Parse("No cards here."));
    }
}
