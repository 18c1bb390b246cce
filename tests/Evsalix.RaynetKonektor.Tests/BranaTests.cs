using System.Net;

namespace Evsalix.RaynetKonektor.Tests;

public class BranaTests
{
    [Fact]
    public async Task ServisniApi_SpravnaIdentifikace_PredaDoFronty()
    {
        using var aplikace = new TestovaciAplikace();
        var odpoved = await aplikace.ServisniKlient().PostAsync("/api/Servis/Uzivatele/Synchronizovat", null);
        Assert.Equal(HttpStatusCode.Accepted, odpoved.StatusCode);
    }
}
