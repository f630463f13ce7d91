using Archive;
using Xunit;

namespace WELVORO.Tests.Massive;

/// <summary>The Massive credentials file as the key resolver and the flat-file client read it.</summary>
public sealed class CredentialsLoaderTests
{
    /// <summary>A label line that ends in a colon names the value on the line after it.</summary>
    [Fact]
    public void A_label_ending_in_a_colon_takes_the_value_on_the_next_line()
    {
        var credentials = CredentialsLoader.ParseSettings("Access Key ID:\nAKIAEXAMPLE\nSecret Access Key:\nsecret-value\nBucket:\nflatfiles\n");

        Assert.Equal("AKIAEXAMPLE", credentials.FlatFilesAccessKeyId);
        Assert.Equal("secret-value", credentials.FlatFilesSecretAccessKey);
        Assert.Equal("flatfiles", credentials.FlatFilesBucketName);
    }
}
