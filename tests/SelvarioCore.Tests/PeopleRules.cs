/*
 * Checks the People helpers: pulling addresses out of pasted text, finding a company domain,
 * suggesting a name from that domain, and making initials.
 */
namespace Selvario.Core.Tests;

public class PeopleRules
{
    /// <summary>
    /// Addresses are lowercased and deduplicated in first-seen order, and brackets and quotes are
    /// stripped. Tokens without a dotted domain are skipped.
    /// </summary>
    [Fact]
    public void ParseEmailsFromAPastedBlock()
    {
        var text = "Eve Smith <Eve@Example.com>, max@example.com; eve@example.com\n'bob@shop.co.uk'\nnot @ an address, carol@nodot";
        Assert.Equal(["eve@example.com", "max@example.com", "bob@shop.co.uk"], People.ParseEmails(text));
    }

    /// <summary>
    /// Domains are trimmed and lowercased, and free-mail domains or a missing domain give null.
    /// </summary>
    [Theory]
    [InlineData("someone@example.com", "example.com")]
    [InlineData("a@ Example.COM ", "example.com")]
    [InlineData("me@gmail.com", null)]
    [InlineData("me@ProtonMail.com", null)]
    [InlineData("no-at-sign", null)]
    [InlineData("a@", null)]
    public void CompanyDomain(string email, string? expected) => Assert.Equal(expected, People.CompanyDomain(email));

    [Theory]
    [InlineData("x@example-shop.com", "Example Shop")]
    [InlineData("x@my_cool.co.uk", "My Cool")]
    [InlineData("x@gmail.com", "")]
    [InlineData("nobody", "")]
    public void SuggestedName(string email, string expected) => Assert.Equal(expected, People.SuggestedName(email));

    /// <summary>
    /// Two or more words give the first two initials, one word its first two letters uppercased,
    /// and blank text a question mark.
    /// </summary>
    [Theory]
    [InlineData("Ada Lovelace", "AL")]
    [InlineData("mary  jane watson", "MJ")]
    [InlineData("ada", "AD")]
    [InlineData("x", "X")]
    [InlineData("  ", "?")]
    public void Initials(string name, string expected) => Assert.Equal(expected, People.Initials(name));
}
