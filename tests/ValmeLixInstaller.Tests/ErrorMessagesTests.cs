/*
 * Pins how raw error text maps to user sentences: CLIXML error streams, timeouts, a plain
 * cancellation, a script-reported cancellation, blank input and an unknown message.
 */
namespace QuasaLia.Tests;

public class ErrorMessagesTests
{
    /// <summary>
    /// In the multi-line cases only the first line decides the result, and the following lines are
    /// ignored.
    /// </summary>
    [Theory]
    [InlineData("#< CLIXML\r\n<Objs Version=\"1.1.0.1\" xmlns=\"http://schemas.microsoft.com/powershell/2004/04\"><S S=\"Error\">Access is denied._x000D__x000A_</S><S S=\"Error\">Operation cancelled</S></Objs>",
        "Windows blocked the app. Reopen it as administrator.")]
    [InlineData("The Windows check did not finish after 60 seconds.\r\nThe selected drive changed.", "Windows took too long. Try again.")]
    [InlineData("The operation was canceled.", "Cancelled. Nothing was changed.")]
    [InlineData("VALMELIX_INSTALL_CANCELLED\r\nAt line:1 char:1", "Cancelled, but Windows couldn't confirm the cleanup. Open the recovery journal for details.")]
    [InlineData("  ", "Something went wrong. Try again.")]
    [InlineData("Unexpected provider failure.", "Something went wrong. Open the recovery journal for details.")]
    public void Friendly_maps_the_first_line_of_an_error_to_a_sentence(string raw, string expected) =>
        Assert.Equal(expected, ErrorMessages.Friendly(raw));
}
