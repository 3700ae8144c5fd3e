/*
 * Checks NetSapiensUriProvider without a lookup name: the given URL is its only server. BaseUri is
 * null before the first MoveNext and again after running past the end, and looping MoveNext wraps
 * back to the start.
 */
using System.Threading.Tasks;
using Device.NetSapiens;
using Xunit;

public class UriProviderTests
{
    [Fact]
    public async Task WithoutLookupTheOriginalUrlIsTheOnlyServer()
    {
        var provider = await NetSapiensUriProvider.Create("http://localhost:8001");

        Assert.Null(provider.BaseUri);
        Assert.True(provider.MoveNext(false));
        Assert.Equal("http://localhost:8001", provider.BaseUri);
        Assert.False(provider.MoveNext(false));
        Assert.Null(provider.BaseUri);
    }

    [Fact]
    public async Task LoopingStartsAgainAtTheFirstServer()
    {
        var provider = await NetSapiensUriProvider.Create("http://localhost:8001");

        Assert.True(provider.MoveNext(true));
        // With looping on, stepping past the only server wraps back to it and returns true.
        Assert.True(provider.MoveNext(true));
        Assert.Equal("http://localhost:8001", provider.BaseUri);
    }
}
