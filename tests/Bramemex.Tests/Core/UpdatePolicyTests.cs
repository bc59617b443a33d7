/*
 * Runs UpdatePolicy.Decide over a table of installed versions, update-feed versions and server
 * AppConfig values. Each row checks the urgency, the version offered and whether a reason is
 * given.
 */
using Bramemex.Core.Api;
using Bramemex.Core.Updates;
using Xunit;

namespace Bramemex.Tests.Core;

public class UpdatePolicyTests
{
    [Theory]
    [InlineData("2.1.0", "2.1.0", null, null, false, UpdateUrgency.None, null)]
    [InlineData("2.1.0-beta", "2.1", null, null, false, UpdateUrgency.None, null)]          // suffix dropped, 2.1 = 2.1.0
    [InlineData("2.1.0", "2.2.0", null, null, false, UpdateUrgency.Optional, "2.2.0")]
    [InlineData("2.9.0", "2.10.0", null, null, false, UpdateUrgency.Optional, "2.10.0")]    // numbers, not text
    [InlineData("2.1.0", "3.0.0", null, null, false, UpdateUrgency.Mandatory, "3.0.0")]     // a major bump
    [InlineData("2.1.0", "2.1.2", null, "2.1.5", false, UpdateUrgency.Optional, "2.1.2")]   // the feed first
    [InlineData("2.1.0", null, null, "2.1.1", false, UpdateUrgency.Optional, "2.1.1")]      // else the server's latest
    [InlineData("2.1.0", null, "2.1.1", null, false, UpdateUrgency.Mandatory, null)]        // below the floor
    [InlineData("2.1.0", "2.1.1", null, null, true, UpdateUrgency.Mandatory, "2.1.1")]      // required by the server
    public void Decide_weighs_feed_floor_and_major_version(string current, string? feed, string? min, string? latest,
        bool required, UpdateUrgency urgency, string? version)
    {
        // An AppConfig is built only when some server value is set, so the rows with no floor,
        // latest version or requirement also check Decide being given a null config.
        var server = min is null && latest is null && !required
            ? null
            : new AppConfig { MinVersion = min, LatestVersion = latest, UpdateRequired = required };

        var d = UpdatePolicy.Decide(current, feed, server);

        Assert.Equal((urgency, version), (d.Urgency, d.Version));
        // Every Mandatory decision carries a Reason and every other decision has none. The
        // below-floor row is Mandatory yet offers no version.
        Assert.Equal(urgency == UpdateUrgency.Mandatory, d.Reason is not null);
    }
}
