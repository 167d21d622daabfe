using CarHud.Signing;
using Xunit;

namespace CarHud.Tests;

public class PublisherSignatureTests
{
    [Fact]
    public void TrustedOrganizationMatchesAsOneComponent()
    {
        Assert.True(PublisherSignature.HasExactComponent(
            "CN=CarHud Release, O=Elrevex Labs LLC, C=US", PublisherSignature.TrustedOrganization));
    }

    [Fact]
    public void QuotedCommaStaysInsideItsValue()
    {
        // The trusted O= text appears only inside a quoted CN value, so it never forms its own
        // component.
        const string subject = "CN=\"Fake, O=Elrevex Labs LLC, Inc\", C=US";

        Assert.False(PublisherSignature.HasExactComponent(subject, PublisherSignature.TrustedOrganization));
        Assert.True(PublisherSignature.HasExactComponent(subject, "CN=\"Fake, O=Elrevex Labs LLC, Inc\""));
    }

    /// <summary>
    /// A longer organization name, an O= nested inside a CN value, and empty or null subjects all
    /// fail.
    /// </summary>
    [Theory]
    [InlineData("CN=Tool, O=Elrevex Labs LLC Imitations, C=US")]
    [InlineData("CN=O=Elrevex Labs LLC")]
    [InlineData("")]
    [InlineData(null)]
    public void OtherSubjectsDoNotMatch(string? subject)
    {
        Assert.False(PublisherSignature.HasExactComponent(subject, PublisherSignature.TrustedOrganization));
    }
}
