using NfsmwLauncher;

// L.Lang and the environment variables that point the launcher at this machine are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LTests
{
    [Theory]
    [InlineData("tr", "Giriş yap", "İndiriliyor… %42")]
    [InlineData("en", "Sign in", "Downloading… 42%")]
    [InlineData("de", "Sign in", "Downloading… 42%")]
    public void T_and_F_translate_or_keep_the_English(string lang, string signIn, string downloading)
    {
        L.Lang = lang;
        try
        {
            Assert.Equal(signIn, L.T("Sign in"));
            Assert.Equal(downloading, L.F("Downloading… {0}%", 42));
            Assert.Equal("No such text", L.T("No such text"));
        }
        finally { L.Lang = "en"; }
    }
}
