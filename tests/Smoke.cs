using Xunit;
namespace QualaNo.Desktop.Tests
{
    public class Smoke
    {
        [Fact] public void Key() { Assert.True(Http.IsKey("abc")); System.Windows.Forms.Form f = new SfvForm("x", 100, 100, true); f.Show(); f.Close(); }
    }
}
