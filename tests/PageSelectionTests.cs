namespace PdfG.Tests;

public class PageSelectionTests
{
    [Fact]
    public void Parse_GivesZeroBasedPagesInTypedOrder()
        => Assert.Equal([0, 4, 3, 2], PageSelection.Parse("1, 5-3", 5));

    [Theory]
    [InlineData(" ")]       // nothing typed
    [InlineData("0")]       // before the first page
    [InlineData("6")]       // past the last page
    [InlineData("1-3, 2")]  // a page listed twice
    [InlineData("3-")]      // an open range
    [InlineData("1,")]      // a trailing comma
    [InlineData("1-2-3")]   // two dashes
    [InlineData("+2")]      // a sign
    [InlineData("two")]     // not a number
    public void Parse_RefusesWhatIsNotAPageList(string value)
        => Assert.Throws<FormatException>(() => PageSelection.Parse(value, 5));
}
